/*
 * Fills one pick-list line with sub-lines that describe what was picked. When the line's warehouse
 * has bins, it queries the PKL2 bin rows and builds, for each row, a sub-line, a matching "from"
 * bin allocation and, for batches, a batch entry. Otherwise it reads the pick list through the SAP
 * Business One business object and builds sub-lines from its batches, its serials or the line
 * quantities. Quantities are divided by NumPerMsr when a custom configuration flag is set, and
 * rounded to the configured precision, while base-unit values keep the raw numbers. The bin branch
 * may also overwrite the line's totals and always sets Completed.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools;
using CylaLia.Base.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class InventoryTransfer
        {

            public void FillLineDetails(WMSConnection conn, SubBusinessItemContainer line)
            {
                // The pick list key (absEntry) and its line number (pickEntry) feed both the SQL
                // filters and the GetByKey/SetCurrentLine calls in the non-bin branch.
                var absEntry = (int)line["PickAbsEntry"];
                var pickEntry = (int)line["PickLineNum"];
                string whsCode = line["WhsCode"];
                // A nonzero value limits the query to that one bin and is one of the two
                // conditions for overwriting the line totals after the loop.
                var pkl2BinAbs = (int)line["PKL2BinAbs"];

                string itemCode = line["ItemCode"];
                string manageType = line["ManageType"];
                string mngMethod = line["MngMethod"];
                // Kept untyped; it is used only in the serial-query condition, where it is
                // compared with Equals(1).
                var issuePriBy = line["IssuePriBy"];

                // The result only matters in the bin branch, where a true value stops the line
                // totals from being overwritten.
                var baseDocumentIsTransferRequest = line.GetValue("BaseDocumentType", string.Empty).EqualsICIC("1250000001");

                bool deliveryUseSalesUoMFromBaseDocuments = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");

                // When the flag is off the divisor is 1, so the converted quantities equal the
                // base-unit quantities. For example, with the flag on, PickQtty 24 and NumPerMsr
                // 12 give a quantity of 2.
                double numPerMsr = deliveryUseSalesUoMFromBaseDocuments ? line["NumPerMsr"] : 1;

                // Bin warehouses are read with SQL over the PKL2 rows; other warehouses go through
                // the pick list object.
                if (conn.BinEnabled(whsCode))
                {
                    string sql = "";
                    string apAbsEntryWhere = string.Empty;

                    // The extra condition follows the PickEntry filter, and the ORDER BY clause
                    // added later starts with its own space.
                    if (pkl2BinAbs != 0)
                        apAbsEntryWhere = $"AND T0.\"BinAbs\" = {pkl2BinAbs} ";

                    // All three queries return the same column list, so the loop below reads
                    // DistNumber and the quantities the same way for every manage type. Only the
                    // join that supplies DistNumber differs.
                    if (manageType.Equals("B"))
                    {
                        sql = $@"SELECT 
T0.""ItemCode""
, T1.""DistNumber""
, T0.""PickQtty""
, T0.""RelQtty""
, T0.""BinAbs""
, T2.""BinCode"" AS ""Location""
, 'True' AS ""Highlighted""
, T0.""Pkl2LinNum""
FROM ""PKL2"" T0
    INNER JOIN ""OBTN"" T1 ON T0.""SnBEntry"" = T1.""AbsEntry""
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {absEntry} 
    AND T0.""PickEntry"" = {pickEntry} {apAbsEntryWhere}";
                    }
                    else
                    {
                        // Serial rows join OSRN unless mngMethod is "R" and issuePriBy equals 1.
                        // Such lines fall to the plain query, where DistNumber is the item code,
                        // and that value is then stored as SerialNumber further down.
                        if (manageType.Equals("S") && !(mngMethod.Equals("R") && issuePriBy.Equals(1)))
                        {
                            sql = $@"SELECT 
T0.""ItemCode""
, T1.""DistNumber""
, T0.""PickQtty""
, T0.""RelQtty""
, T0.""BinAbs""
, T2.""BinCode"" AS ""Location""
, 'True' AS ""Highlighted""
, T0.""Pkl2LinNum""
FROM ""PKL2"" T0
    INNER JOIN ""OSRN"" T1 ON T0.""SnBEntry"" = T1.""AbsEntry""
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {absEntry} 
    AND T0.""PickEntry"" = {pickEntry} {apAbsEntryWhere}";
                        }
                        else
                        {
                            // With no batch or serial join, the item code is returned as
                            // DistNumber.
                            sql = $@"SELECT 
T0.""ItemCode""
,T0.""ItemCode"" AS ""DistNumber""
, T0.""PickQtty""
, T0.""RelQtty""
, T0.""BinAbs""
, T2.""BinCode"" AS ""Location""
, 'True' AS ""Highlighted""
, T0.""Pkl2LinNum""
FROM ""PKL2"" T0
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {absEntry} 
    AND T0.""PickEntry"" = {pickEntry} {apAbsEntryWhere}";
                        }
                    }

                    // Rows with the largest released quantity come first, so they receive the
                    // lowest LineId values.
                    sql += @" ORDER BY T0.""RelQtty"" DESC";
                    int errorCode = 0;

                    // Each returned row exposes its columns through Header, which the loop below
                    // reads and then rewrites.
                    var fromSAP = conn.ExecuteList(sql, ref errorCode);



                    // These are running totals across all rows. The plain pair sums rounded,
                    // converted quantities, and the BaseUnits pair sums raw values. Decimal is
                    // used so the sums do not add floating-point drift on top of the rounding.
                    decimal splitedQty = 0;
                    decimal splittedTotalQty = 0;

                    decimal splitedQtyBaseUnits = 0;
                    decimal splittedTotalQtyBaseUnits = 0;

                    fromSAP.ForEach(itm =>
                    {
                        string distNumber = itm.Header["DistNumber"];
                        // Rounding uses AwayFromZero: a converted value of 0.625 at precision 2
                        // becomes 0.63, where banker's rounding would give 0.62.
                        double qty = Math.Round((double)itm.Header["PickQtty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        double qtrBaseUnits = (double)itm.Header["PickQtty"];

                        double relQty = Math.Round((double)itm.Header["RelQtty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        double relQtyBaseUnits = (double)itm.Header["RelQtty"];

                        splitedQty += (decimal)qty;
                        // The total per row is released plus picked. A row with pick 2 and rel 3
                        // adds 2 to splitedQty and 5 to splittedTotalQty.
                        splittedTotalQty += (decimal)relQty + (decimal)qty;

                        splitedQtyBaseUnits += (decimal)qtrBaseUnits;
                        splittedTotalQtyBaseUnits += (decimal)relQtyBaseUnits + (decimal)qtrBaseUnits;

                        // The header values are overwritten with the converted numbers so the
                        // properties copied into the sub-line carry converted quantities and not
                        // base units.
                        itm.Header["PickQtty"] = qty;
                        itm.Header["RelQtty"] = relQty;

                        var binAbsEntry = (int)itm.Header["BinAbs"];

                        var binCode = conn.BinCode(binAbsEntry);

                        SubBusinessItemContainer subLine = new SubBusinessItemContainer();

                        // Every header column except BinAbs is copied, because BinAbs is added
                        // again below with an integer data type. This avoids two BinAbs properties
                        // on the sub-line.
                        subLine.Properties.AddRange(itm.Header.Where(k => !k.Name.EqualsICIC("BinAbs")).ToList());

                        // Shown as picked/total for this row; pick 2 and rel 3 display as "2/5" at
                        // the configured precision.
                        subLine.Properties.Add(new BusinessProperty
                        {
                            Name = "DisplayQty",
                            Value = string.Format(@"{0}/{1}", Math.Round(qty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Math.Round(relQty + qty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo))
                        });

                        subLine.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = qty, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty() { Name = "QuantityBaseUnits", Value = qtrBaseUnits, DataType = PropertyDataType.Double });

                        // LineId is the sub-line count before this row is added, so the first row
                        // gets 0. The bin allocation reads the same count because both are created
                        // before line.SubLines.Add runs, and that shared id links the sub-line,
                        // the allocation and the batch entry.
                        subLine.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count, DataType = PropertyDataType.Integer });
                       
                        subLine.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true, DataType = PropertyDataType.Boolean });
                        subLine.Properties.Add(new BusinessProperty() { Name = "DbQty", Value = qty, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = binAbsEntry, DataType = PropertyDataType.Integer });
                        subLine.Properties.Add(new BusinessProperty() { Name = "BinCode", Value = binCode, DataType = PropertyDataType.String });

                        if (manageType.Equals("S"))
                        {
                            subLine.Properties.Add(new BusinessProperty() { Name = "SerialNumber", Value = distNumber });
                            // The AbsEntry lookup uses the line's ItemCode and the row's
                            // DistNumber.
                            subLine.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = conn.SerialAbs(line.Properties.GetValue<string>("ItemCode"), distNumber) });
                        }
                        if (manageType.Equals("B"))
                            subLine.Properties.Add(new BusinessProperty() { Name = "AbsEntryToSU", Value = conn.BatchAbs(line.Properties.GetValue<string>("ItemCode"), distNumber) });

                        SubBusinessItemContainer binAlloc = new SubBusinessItemContainer();
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "BinAbsEntry", Value = binAbsEntry, DataType = PropertyDataType.Integer });
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "BinCode", Value = binCode, DataType = PropertyDataType.String });
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = qty, DataType = PropertyDataType.Double });
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "QuantityBaseUnits", Value = qtrBaseUnits, DataType = PropertyDataType.Double });
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count, DataType = PropertyDataType.Integer });
                        // Every allocation built here is a "from" allocation for the row's bin,
                        // with the same converted and base-unit quantities as the sub-line.
                        binAlloc.Properties.Add(new BusinessProperty() { Name = "BinAction", Value = "from" });

                        line.SubLines.Add(subLine);
                        line.BinAllocations.Add(binAlloc);
                        // The id is read back from the allocation so the batch entry below carries
                        // exactly the same LineId.
                        var lineId = binAlloc["LineId"];

                        if (manageType.Equals("B"))
                        {
                            SubBusinessItemContainer BatchNumberSub = new SubBusinessItemContainer();
                            BatchNumberSub["DistNumber"] = distNumber;
                            BatchNumberSub["Quantity"] = qty;
                            BatchNumberSub["QuantityBaseUnits"] = qtrBaseUnits;
                            // The catch-weight quantity is always set to 1, whatever the picked
                            // quantity.
                            BatchNumberSub["QuantityCatchWeight"] = 1;
                            BatchNumberSub["LineId"] = lineId;
                            line.BatchNumbers.Add(BatchNumberSub);


                        }


                    });


                    // The totals are replaced only when a single bin was requested and the base
                    // document type did not match. For example, rows (pick 2, rel 3) and (pick 1,
                    // rel 0) give Quantity 3, Ordered 6 and DisplayQty "3/6". OpenQuantity is 3
                    // here because there are two rows; with exactly one row it would take the
                    // total instead.
                    if (pkl2BinAbs != 0 && !baseDocumentIsTransferRequest)
                    {
                        line["DisplayQty"] = string.Format(@"{0}/{1}", Math.Round(splitedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Math.Round(splittedTotalQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        line["Ordered"] = (double)splittedTotalQty;
                        line["Quantity"] = (double)splitedQty;
                        line["QuantityBaseUnits"] = (double)splitedQtyBaseUnits;
                        line["OpenQuantity"] = ((fromSAP.Count == 1) ? (double)splittedTotalQty : (double)splitedQty);

                    }

                    //Set Completed
                    line.Properties["Completed"] = (line["Quantity"] == line.Properties["Ordered"]) ? "1" : "0";


                }
                else
                {

                    // Without bins the pick list is loaded by absEntry and positioned on
                    // pickEntry. Its Lines collection then exposes the batches, serials and
                    // quantities for that one line.
                    PickLists orderSAP = conn.Company.GetBusinessObject(BoObjectTypes.oPickLists);
                    orderSAP.GetByKey(absEntry);
                    var orderSAPLine = orderSAP.Lines;
                    orderSAPLine.SetCurrentLine(pickEntry);

                    // Stays 0, so every sub-line built in this branch gets WMSLineNum 0.
                    int binWMSLineNum = 0;
                    if (manageType.Equals("B"))
                    {
                        BatchNumbers SAPBatches = orderSAPLine.BatchNumbers;
                        for (int b = 0; b < SAPBatches.Count; b++)
                        {
                            SAPBatches.SetCurrentLine(b);
                            // Entries without a batch number are skipped and do not use up a
                            // LineId.
                            if (string.IsNullOrEmpty(SAPBatches.BatchNumber) == true)
                                continue;
                            // Here qty is not rounded, and qtyBase keeps the raw value as base
                            // units, as in the bin branch.
                            double qty = (double)SAPBatches.Quantity / numPerMsr;
                            double qtyBase = (double)SAPBatches.Quantity;

                            SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                            subLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = SAPBatches.BatchNumber });
                            subLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = qtyBase, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "PickQtty", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "PickQttyBaseUnits", Value = qtyBase, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = 0, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "RelQttyBaseUnits", Value = 0, DataType = PropertyDataType.Double });
                            // Unlike the bin branch, the display shows only the picked quantity,
                            // with no total.
                            subLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format(@"{0}", qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                            // BinAbs -1 marks a sub-line with no bin, and the warehouse code
                            // stands in as its Location.
                            subLine.Properties.Add(new BusinessProperty { Name = "BinAbs", Value = -1 });
                            subLine.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });

                            subLine.Properties.Add(new BusinessProperty { Name = "Location", Value = whsCode });
                            subLine.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = binWMSLineNum });

                            // As in the bin branch, LineId is the sub-line count before adding. No
                            // bin allocations or batch entries are created in this branch.
                            subLine.Properties.Add(new BusinessProperty { Name = "LineId", Value = line.SubLines.Count });
                            subLine.Properties.Add(new BusinessProperty { Name = "InDb", Value = true });
                            subLine.Properties.Add(new BusinessProperty { Name = "DbQty", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "AbsEntryToSU", Value = conn.BatchAbs(line.Properties.GetValue<string>("ItemCode"), SAPBatches.BatchNumber) });

                            line.SubLines.Add(subLine);
                        }
                        // Each of the three sub-branches disposes the pick list object after it
                        // has finished reading from it.
                        orderSAP.Dispose();

                    }
                    else if (manageType.Equals("S"))
                    {

                        SerialNumbers SAPSerials = orderSAPLine.SerialNumbers;
                        for (int s = 0; s < SAPSerials.Count; s++)
                        {
                            SAPSerials.SetCurrentLine(s);

                            // A serial is used if it has either an internal number or a positive
                            // system number; entries with neither are skipped.
                            if (string.IsNullOrEmpty(SAPSerials.InternalSerialNumber) && SAPSerials.SystemSerialNumber <= 0)
                                continue;
                            // Serial quantities are not divided by numPerMsr, so the converted and
                            // base-unit values are the same.
                            double qty = SAPSerials.Quantity;

                            SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                            subLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = SAPSerials.InternalSerialNumber });
                            subLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = qty });
                            subLine.Properties.Add(new BusinessProperty { Name = "PickQtty", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "PickQttyBaseUnits", Value = qty, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = 0, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "RelQttyBaseUnits", Value = 0, DataType = PropertyDataType.Double });
                            subLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format(@"{0}", qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                            subLine.Properties.Add(new BusinessProperty { Name = "BinAbs", Value = -1 });
                            subLine.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });

                            subLine.Properties.Add(new BusinessProperty { Name = "Location", Value = whsCode });
                            subLine.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = binWMSLineNum });

                            subLine.Properties.Add(new BusinessProperty { Name = "LineId", Value = line.SubLines.Count });
                            subLine.Properties.Add(new BusinessProperty { Name = "InDb", Value = true });
                            subLine.Properties.Add(new BusinessProperty { Name = "SerialNumber", Value = SAPSerials.InternalSerialNumber });
                            subLine.Properties.Add(new BusinessProperty { Name = "AbsEntry", Value = conn.SerialAbs(line.Properties.GetValue<string>("ItemCode"), SAPSerials.InternalSerialNumber) });
                            // When the internal number is empty but the system number is positive,
                            // a second AbsEntry property is added from the system-number lookup,
                            // after the one added from the empty internal number.
                            if (string.IsNullOrEmpty(SAPSerials.InternalSerialNumber) && SAPSerials.SystemSerialNumber > 0)
                                subLine.Properties.Add(new BusinessProperty { Name = "AbsEntry", Value = conn.AbsEntryForSerialSysNumber(itemCode, SAPSerials.SystemSerialNumber) });
                            line.SubLines.Add(subLine);
                        }
                        orderSAP.Dispose();
                    }
                    else
                    {
                        // Items without batch or serial management get exactly one sub-line, built
                        // from the line's picked and released quantities and rounded as in the bin
                        // branch. For example, PickedQuantity 5 with NumPerMsr 8 at precision 2
                        // gives 0.63, while the base value stays 5.
                        double qty = Math.Round((double)orderSAPLine.PickedQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        double qtyBase = (double)orderSAPLine.PickedQuantity;

                        double relQty = Math.Round((double)orderSAPLine.ReleasedQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        double relQtyBase = (double)orderSAPLine.ReleasedQuantity;

                        SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                        // The item code stands in as DistNumber, matching the plain SQL query in
                        // the bin branch.
                        subLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = line.Properties["ItemCode"] });
                        subLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = qty, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = qtyBase, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "PickQtty", Value = qty, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "PickQttyBaseUnits", Value = qtyBase, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = relQty, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "RelQttyBaseUnits", Value = relQtyBase, DataType = PropertyDataType.Double });
                        subLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format(@"{0}", qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                        subLine.Properties.Add(new BusinessProperty { Name = "BinAbs", Value = -1 });
                        subLine.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                        subLine.Properties.Add(new BusinessProperty { Name = "Location", Value = whsCode });
                        subLine.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = binWMSLineNum });

                        // The line's Completed flag and totals are left untouched on this path;
                        // only the bin branch sets them.
                        subLine.Properties.Add(new BusinessProperty { Name = "LineId", Value = line.SubLines.Count });
                        subLine.Properties.Add(new BusinessProperty { Name = "InDb", Value = true });
                        line.SubLines.Add(subLine);
                        orderSAP.Dispose();

                    }
                }



            }


        }
    }
}
