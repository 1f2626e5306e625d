/*
 * Builds the child rows of a pick-and-pack document line and keeps a batch list in step with
 * picked quantities. The first AddSubline turns a picked entry into a sub-line plus a matching bin
 * allocation, with a formatted display quantity and, depending on the manage type, a serial system
 * number or a translated text label. The second AddSubline and AddBatchSubline append a
 * highlighted warehouse-level batch row with no bin. AddOrUpdateBatchToLine writes a quantity into
 * a BatchNumbers collection and relies on its current-line cursor to pick the row it reads and
 * writes. Each sub-line's LineId is the SubLines count at the moment it is added, so it equals the
 * new row's index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using System.Transactions;
using CylaLia.WMS.API;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using System.Data;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        #region PickAndPack
        internal partial class PickAndPack
        {
            #region SerialNumbers
            /// <summary>
            /// Appends one sub-line to line.SubLines and one allocation to line.BinAllocations, and
            /// both carry the same LineId. All of itm's header properties except BinAbs are copied
            /// first; BinAbs is added again below as an Integer, so the row holds it only once.
            /// manageType is compared with Equals, so it must not be null. Values other than "SN"
            /// and "None" get neither of the extra properties.
            /// </summary>
            private static void AddSubline(WMSConnection conn, SubBusinessItemContainer line, SimpleBusinessItem itm, string manageType, double numPerMsr, string distNumber, double quantity, double relQtty, double QuantityCatchWeight, string LineType)
            {
                bool useSalesUoMFromBaseDocument = line.GetValue("SalesUoMFromBaseDocument", false);

                bool isCatchWeight = line["IsCTCatchWeight"] == "Y";
                SubBusinessItemContainer _line = new SubBusinessItemContainer();
                _line.Properties.AddRange(
                                itm.Header.
                                Where(k => !"BinAbs".EqualsICIC(k.Name))
                                .ToList());

                // Catch-weight rows with nothing left to pick show only the picked amount. Other
                // rows show "picked/total", where total is relQtty + quantity. Example: quantity
                // 2, relQtty 3, numPerMsr 12 and SalesUoMFromBaseDocument true give "24/60"; with
                // the flag false they give "2/5".
                if (isCatchWeight && relQtty <= 0)
                {
                    _line.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{Math.Round(quantity * (useSalesUoMFromBaseDocument ? numPerMsr : 1), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                }
                else
                {
                    // Both figures are converted by numPerMsr, so the two sides are in the same
                    // unit.
                    _line.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{Math.Round(quantity * (useSalesUoMFromBaseDocument ? numPerMsr : 1), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round((relQtty + quantity) * (useSalesUoMFromBaseDocument ? numPerMsr : 1), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                }
                // InDb is true and DbQty repeats the quantity, which marks the row as already
                // stored. QuantityCatchWeight is added only for catch-weight lines.
                _line.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = quantity, DataType = PropertyDataType.Float });
                if (isCatchWeight)
                {
                    _line.Properties.Add(new BusinessProperty() { Name = "QuantityCatchWeight", Value = QuantityCatchWeight, DataType = PropertyDataType.Float });
                }

                // LineId is read before the new row is added at the end of the method. For a line
                // that already has three sub-lines it is 3, the index the new row will get.
                _line.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count, DataType = PropertyDataType.Integer });
                _line.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true, DataType = PropertyDataType.Bool });
                _line.Properties.Add(new BusinessProperty() { Name = "DbQty", Value = quantity, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = itm.Header["BinAbs"], DataType = PropertyDataType.Integer });
                _line.Properties.Add(new BusinessProperty() { Name = "LineType", Value = LineType, DataType = PropertyDataType.String });

                if (manageType.Equals("SN"))
                {
                    // A SysNumber already in the header is reused. Otherwise it is looked up
                    // through the connection by the line's ItemCode and distNumber.
                    _line.Properties.Add(new BusinessProperty() { Name = "SysNumber", Value = (itm.Header.Exists(k => "SysNumber".EqualsICIC(k.Name)) ? itm.Header.GetValue<int>("SysNumber") : conn.SysNumberForSerialNumber(line.Properties.GetValue<string>("ItemCode"), distNumber)) });
                }
                if (manageType.Equals("None"))
                {
                    _line.Properties.Add(new BusinessProperty() { Name = "Text", Value = conn.Translator().Translate("Quantity") });
                }

                SubBusinessItemContainer _binAbs = new SubBusinessItemContainer();
                _binAbs.Properties.Add(new BusinessProperty() { Name = "BinAbsEntry", Value = itm.Header["BinAbs"], DataType = PropertyDataType.Integer });
                _binAbs.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = quantity, DataType = PropertyDataType.Float });
                // This count is also read before line.SubLines.Add below. If that Add were moved
                // above this line, the allocation's LineId would be one higher than its
                // sub-line's.
                _binAbs.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count, DataType = PropertyDataType.Integer });
                line.SubLines.Add(_line);
                line.BinAllocations.Add(_binAbs);
            }

            #region BinLocations
            /// <summary>
            /// Appends a warehouse-level batch row for the batch at the current line of batches, so
            /// the caller must position that cursor first. BinAbs -1 marks that there is no bin,
            /// RelQtty is 0 and the row is Highlighted. Unlike the first AddSubline, this one does
            /// not round DisplayQty to QtyPrecision and adds no bin allocation. Example: picked 1.5
            /// and numPerMsr 4 with the flag set show "6".
            /// </summary>
            private static void AddSubline(SubBusinessItemContainer line, bool useSalesUoMFromBaseDocument, string whsCode, double numPerMsr, int wmsLineNum, BatchNumbers batches, double picked)
            {
                SubBusinessItemContainer _line = new SubBusinessItemContainer();
                _line.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = batches.BatchNumber });
                _line.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "PickQtty", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "RelQtty", Value = 0, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{(picked * (useSalesUoMFromBaseDocument ? numPerMsr : 1)).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                _line.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = -1 });
                _line.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                _line.Properties.Add(new BusinessProperty() { Name = "Location", Value = whsCode });
                _line.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum });
                _line.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                _line.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });
                _line.Properties.Add(new BusinessProperty() { Name = "DbQty", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "LineType", Value = "Item", DataType = PropertyDataType.String });
                line.SubLines.Add(_line);
            }
            /// <summary>
            /// Builds the same row as the AddSubline above, but takes the batch number directly
            /// instead of reading it from a BatchNumbers cursor.
            /// </summary>
            private static void AddBatchSubline(SubBusinessItemContainer line, bool useSalesUoMFromBaseDocument, string whsCode, double numPerMsr, int wmsLineNum, string batchNumber, double picked)
            {
                SubBusinessItemContainer _line = new SubBusinessItemContainer();
                _line.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = batchNumber });
                _line.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "PickQtty", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "RelQtty", Value = 0, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{(picked * (useSalesUoMFromBaseDocument ? numPerMsr : 1)).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                _line.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = -1 });
                _line.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                _line.Properties.Add(new BusinessProperty() { Name = "Location", Value = whsCode });
                _line.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum });
                _line.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                _line.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });
                _line.Properties.Add(new BusinessProperty() { Name = "DbQty", Value = picked, DataType = PropertyDataType.Float });
                _line.Properties.Add(new BusinessProperty() { Name = "LineType", Value = "Item", DataType = PropertyDataType.String });
                line.SubLines.Add(_line);
            }
            /// <summary>
            /// Returns the index in batches of the row that received the quantity. It returns -1
            /// when the entry's Quantity is 0, and batches is then left untouched.
            /// </summary>
            private int AddOrUpdateBatchToLine(BatchNumbers batches,
                                        SubBusinessItemContainer batchEntry,
                                        double multiplyUoM = 1,
                                        bool preAllocated = true)
            {
                double qty = batchEntry["Quantity"];
                if (qty == 0)
                    return -1;

                // The quantity is scaled by multiplyUoM and rounded away from zero to
                // QtyPrecision; for example, 0.125 with precision 2 becomes 0.13.
                qty *= multiplyUoM;
                qty = Math.Round(qty, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                string dNumber = batchEntry["DistNumber"];
                bool exists = false;
                bool isFirstLineWithNoNumber = false;
                int foundLine = -1;
                // The scan stops at the first row without a batch number, so rows after it are
                // never matched. Only an empty row at index 0 is marked for reuse. Breaking on a
                // match leaves the cursor on that row, so the Quantity reads and writes below act
                // on it.
                for (int i = 0; i < batches.Count; i++)
                {
                    batches.SetCurrentLine(i);

                    if (string.IsNullOrEmpty(batches.BatchNumber))
                    {
                        isFirstLineWithNoNumber = i == 0;
                        break;
                    }
                    if (string.Equals(batches.BatchNumber, dNumber, StringComparison.InvariantCultureIgnoreCase))
                    {
                        exists = true;
                        foundLine = i;
                        break;
                    }

                }
                if (exists)
                {
                    // For pre-allocated batches the row is raised to qty but never lowered: old 5
                    // and qty 8 give 8, while old 5 and qty 3 stay 5. Otherwise qty is added, so
                    // old 5 and qty 3 give 8.
                    if (preAllocated)
                    {
                        var oldBatchQty = batches.Quantity;
                        if (oldBatchQty < qty)
                            batches.Quantity += qty - oldBatchQty;
                    }
                    else
                        batches.Quantity += qty;
                }
                else
                {
                    // An empty first row is filled in place. In every other case, including an
                    // empty list or an empty row further down, a row is added first.
                    if (!isFirstLineWithNoNumber)
                        batches.Add();

                    batches.BatchNumber = dNumber;
                    batches.Quantity = qty;
                    foundLine = batches.Count - 1;

                }
                return foundLine;
            }
            #endregion //BinLocations
            #endregion //SerialNumbers

        }

        #endregion
    }
}
