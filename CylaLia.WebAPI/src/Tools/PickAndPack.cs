/*
 * Builds the pick-and-pack detail rows (sublines) for one pick list line, with quantities
 * converted into the line's unit of measure. For bin-enabled warehouses it reads the per-bin pick
 * allocations and hands each row to AddSubline; otherwise it reads aggregated inventory
 * transaction logs and adds batch, serial or plain item sublines itself or through
 * AddBatchSubline. The batch or serial query is chosen by the line's Type, and also by IssuePriBy
 * together with MngMethod. Catch-weight lines with picked boxes get one subline per box instead of
 * a single picked-quantity row.
 */
using System;
using System.Collections.Generic;

using CylaLia.WMS.API.Tools;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;

using System.Web;
using CylaLia.WebAPI.Model.BusinessItem.Base;

using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PickAndPack
        {
            /// <summary>
            /// Shared single instance, created once when the class is first used; callers reach
            /// FillLineDetails through it.
            /// </summary>
            public static PickAndPack Manager { get; } = new PickAndPack();

            /// <summary>
            /// Appends sublines to line.SubLines and never clears them, so calling it twice on the
            /// same line duplicates rows. The out value assigned is set only in the bin branch and
            /// stays 0 for warehouses without bins.
            /// </summary>
            public void FillLineDetails(WMSConnection conn, SubBusinessItemContainer line, bool useSalesUoMFromBaseDocument, bool allowPickListWithEmptyBinLocations, out double assigned)
            {
                int pickAbsEntry = line["PickAbsEntry"];
                int pickLineNum = line["PickLineNum"];
                string whsCode = line["WhsCode"];
                int pkl2BinAbs = line["PKL2BinAbs"];
                string itemCode = line["ItemCode"];
                string ManageType = line["Type"];
                string mngMethod = line["MngMethod"];
                // Passed to Convert.ToBoolean below, so it must hold a value that converts to a
                // boolean, or that call fails.
                var issuePriBy = line["IssuePriBy"];
                var catchWeight = line["IsCTCatchWeight"] == "Y";
                bool isPos = true;
                assigned = 0;
                // Divisor for every quantity read from the database. For example, with numPerMsr
                // 12 a stored PickQtty of 24 becomes 2; without the sales UoM option the divisor
                // is 1 and quantities pass through unchanged.
                double numPerMsr = (useSalesUoMFromBaseDocument ? line["numPerMsr"] : 1);
                if (WarehouseExtensions.BinEnabled(conn, whsCode))
                {
                    string query = "";
                    string strBin = string.Empty;
                    // A non-zero PKL2BinAbs narrows the rows to that one bin; zero reads every bin
                    // allocated to the pick line.
                    if (pkl2BinAbs != 0) strBin = $@"AND T0.""BinAbs"" = {pkl2BinAbs} ";
                    // Each query returns the same core columns (DistNumber, PickQtty, RelQtty,
                    // BinAbs, Location, Pkl2LinNum), so the loop below can treat their rows the
                    // same way.
                    if (ManageType.Equals("BN")) // Batches
                    {
                        query = $@"SELECT 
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
WHERE T0.""AbsEntry"" = {pickAbsEntry} 
    AND T0.""PickEntry"" = {pickLineNum} {strBin}";
                    }
                    else if (ManageType.Equals("SN") || (Convert.ToBoolean(issuePriBy) && (mngMethod == "R" || mngMethod=="A"))) // Serial & IssuePriBy
                    {
                        // Serial-style read also applies when IssuePriBy is true and MngMethod is
                        // R or A, even if Type is not SN. DistNumber comes from OSRN, and
                        // SysNumber is returned as well.
                        query = $@"SELECT 
T0.""ItemCode""
, T1.""DistNumber""
, T0.""PickQtty""
, T0.""RelQtty""
, T0.""BinAbs""
, T2.""BinCode"" AS ""Location""
, 'True' AS ""Highlighted""
, T0.""Pkl2LinNum""
,T1.""SysNumber""
FROM ""PKL2"" T0
    INNER JOIN ""OSRN"" T1 ON T0.""SnBEntry"" = T1.""AbsEntry""
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {pickAbsEntry} 
    AND T0.""PickEntry"" = {pickLineNum} {strBin}";
                    }
                    else
                    {
                        // Plain items have no batch or serial, so the item code stands in as
                        // DistNumber, which gives AddSubline a non-empty key.
                        query = $@"SELECT 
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
WHERE T0.""AbsEntry"" = {pickAbsEntry} 
    AND T0.""PickEntry"" = {pickLineNum} {strBin}";
                    }

                    // Rows with the largest released quantity come first, which sets the order in
                    // which sublines are added.
                    query += $" ORDER BY T0.\"RelQtty\" DESC";
                    int code = 0;
                    List<SimpleBusinessItem> itemList = conn.ExecuteList(query, ref code);
                    // splitedQty and splitedQtySum both gather the converted picked quantity;
                    // splittedTotalQty gathers the converted released quantity.
                    decimal splitedQty = 0;
                    decimal splitedQtySum = 0;
                    decimal splittedTotalQty = 0;
                    itemList.ForEach(itm =>
                    {
                        string distNumber = itm.Header["DistNumber"];
                        // Converted values are written back into the row's header before
                        // AddSubline receives the row, so the subline sees UoM-adjusted
                        // quantities.
                        double pickQty = itm.Header["PickQtty"] / numPerMsr;
                        double releasedQty = itm.Header["RelQtty"] / numPerMsr;
                        splitedQty += (decimal)pickQty;
                        splittedTotalQty += (decimal)releasedQty;
                        splitedQtySum += (decimal)pickQty;
                        itm.Header["PickQtty"] = pickQty;
                        itm.Header["RelQtty"] = releasedQty;


                        
                        // Box lookup happens only for catch-weight items that have something
                        // picked in this row; every other case falls through to a single Item
                        // subline.
                        if (pickQty > 0 && catchWeight)
                        {
                            var cwItems = CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, pickAbsEntry, pickLineNum, distNumber);
                            if (cwItems.Count > 0)
                            {
                                // With boxes present, the Item row is kept only while some
                                // quantity is still released. Picked quantity is then represented
                                // solely by the CW_info rows.
                                if (releasedQty > 0)
                                    AddSubline(conn, line, itm, ManageType, numPerMsr, distNumber, pickQty, releasedQty, 0, "Item");
                                foreach (var cwItem in cwItems)
                                {
                                    // One CW_info subline per picked box: its own quantity divided
                                    // by numPerMsr, released quantity 0 and the extra flag 1.
                                    AddSubline(conn, line, itm, ManageType, numPerMsr, distNumber, cwItem.Header["Quantity"] / numPerMsr, 0, 1, "CW_info");
                                }
                            }
                            else
                            {
                                AddSubline(conn, line, itm, ManageType, numPerMsr, distNumber, pickQty, releasedQty, 0, "Item");
                            }
                        }
                        else
                        {
                            AddSubline(conn, line, itm, ManageType, numPerMsr, distNumber, pickQty, releasedQty, 0, "Item");
                        }

                    });
                    // Totals overwrite the line's quantities only when the pick line is tied to a
                    // single bin; otherwise the line keeps its incoming Quantity and OpenQuantity.
                    if (pkl2BinAbs != 0)
                    {
                        // Both sides of the slash show the same rounded picked total, e.g. "2/2",
                        // formatted with the configured quantity precision and number format.
                        line["DisplayQty"] = $"{(Math.Round(splitedQty, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision)).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{(Math.Round(splitedQty, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision)).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                        line["OpenQuantity"] = (double)splittedTotalQty;
                        line["Quantity"] = (double)splitedQty;
                    }
                    // Returned total is the picked quantity over all rows, whether or not a bin
                    // filter applied.
                    assigned = (double)splitedQtySum;
                    // Exact equality between Quantity and Ordered marks the line complete; any
                    // difference, including rounding, leaves it at "0".
                    line.Properties["Completed"] = (line["Quantity"] == line.Properties["Ordered"]) ? "1" : "0";
                }
                else
                {
                    int code = 0;
                    if (ManageType.Equals("BN")) // Batches
                    {
                        // CTE sums ITL1 quantities per document, line, type, batch system number
                        // and MdAbsEntry. The LEFT JOINs keep the pick line even with no log
                        // entries, and then DistNumber is empty.
                        string query = $@"WITH cte_ITL
AS
(	
SELECT
	MIN(T0.""ManagedBy"") ""ManagedBy"",
	T0.""DocEntry"",
	T0.""DocLine"",
	T0.""DocType"",
	MIN(T1.""ItemCode"") ""ItemCode"",
	T1.""SysNumber"",
	SUM(T1.""Quantity"") ""Quantity"",
	SUM(T1.""AllocQty"") ""AllocQty"",
	T1.""MdAbsEntry"",
	SUM(T1.""ReleaseQty"") ""ReleaseQty"",
	SUM(T1.""PickedQty"") ""PickedQty"",
	SUM(T1.""OrderedQty"") ""OrderedQty""
FROM
	OITL T0
	INNER JOIN ITL1 T1 ON T0.""LogEntry"" = T1.""LogEntry""
GROUP BY
	T0.""DocEntry"",
	T0.""DocLine"",
	T0.""DocType"",
	T1.""SysNumber"",
	T1.""MdAbsEntry""
)
SELECT
	T1.""AbsEntry"",
	T1.""PickEntry"",
	T2.""PickedQty"",
	T3.""DistNumber""
FROM
	OPKL T0
	INNER JOIN PKL1 T1 ON T0.""AbsEntry"" = T1.""AbsEntry""
	LEFT OUTER JOIN cte_ITL T2 ON T0.""AbsEntry""= T2.""DocEntry"" AND T0.""ObjType"" = T2.""DocType"" AND T1.""PickEntry"" = T2.""DocLine""
    LEFT JOIN ""OBTN"" T3 ON T2.""ItemCode"" = T3.""ItemCode"" AND T2.""SysNumber"" = T3.""SysNumber""
WHERE
	T0.""AbsEntry"" = {pickAbsEntry}
AND T1.""PickEntry"" = {pickLineNum}
;";
                        int batchesCount = 0;

                        List<SimpleBusinessItem> objectList = conn.ExecuteList(query, ref batchesCount);

                        foreach (var item in objectList)
                        {
                    
                            string batchCode = item.Header["DistNumber"];
                            // Rows without a matching batch carry no batch code and produce no
                            // subline.
                            if (String.IsNullOrEmpty(batchCode))
                                continue;
                            double pickedQty = item.Header["PickedQty"];
                            double pickedQtyNumPerMsr = pickedQty / numPerMsr;
                            if (pickedQtyNumPerMsr > 0 && catchWeight)
                            {
                                var cwItems = CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, pickAbsEntry, pickLineNum, batchCode);

                                // With picked boxes present, each box becomes its own batch
                                // subline instead of one row for the whole picked quantity.
                                if (cwItems.Count > 0)
                                {
                                    pickedQtyNumPerMsr = isPos ? pickedQty : 0;

                                    foreach (var cwItem in cwItems)
                                    {
                                        // The batch subline quantity is the box quantity divided
                                        // by numPerMsr, so box weights follow the same unit
                                        // conversion as the picked quantity.
                                        AddBatchSubline(line, useSalesUoMFromBaseDocument, whsCode, numPerMsr, code, batchCode, cwItem.Header["Quantity"]/numPerMsr);
                                    }
                                    // When the line carries a true SalesUoMFromBaseDocument
                                    // property, every subline of the line gets QuantityCatchWeight
                                    // 1. That includes sublines that existed before this batch.
                                    if (line.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument")) && line["SalesUoMFromBaseDocument"])
                                        line.SubLines.ForEach(k => k["QuantityCatchWeight"] = 1);
                                }
                                else
                                {
                                    // Picked quantity is already divided by numPerMsr here,
                                    // matching the non-catch-weight path below.
                                    AddBatchSubline(line, useSalesUoMFromBaseDocument, whsCode, numPerMsr, code, batchCode, pickedQtyNumPerMsr);
                                }
                            }
                            else
                            {
                                AddBatchSubline(line, useSalesUoMFromBaseDocument, whsCode, numPerMsr, code, batchCode, pickedQtyNumPerMsr);
                            }
                        }
                    }
                    else if (ManageType.Equals("SN") || (Convert.ToBoolean(issuePriBy) && (mngMethod == "R" || mngMethod == "A"))) // Serial & IssuePriBy
                    {
                        // Same log aggregation as the batch query, joined to OSRN instead. It also
                        // returns SysNumber and the serial's AbsEntry as SerialAbs for rows that
                        // have a system number but no serial text.
                        string query = $@"WITH cte_ITL
AS
(	
SELECT
	MIN(T0.""ManagedBy"") ""ManagedBy"",
	T0.""DocEntry"",
	T0.""DocLine"",
	T0.""DocType"",
	MIN(T1.""ItemCode"") ""ItemCode"",
	T1.""SysNumber"",
	SUM(T1.""Quantity"") ""Quantity"",
	SUM(T1.""AllocQty"") ""AllocQty"",
	T1.""MdAbsEntry"",
	SUM(T1.""ReleaseQty"") ""ReleaseQty"",
	SUM(T1.""PickedQty"") ""PickedQty"",
	SUM(T1.""OrderedQty"") ""OrderedQty""
FROM
	OITL T0
	INNER JOIN ITL1 T1 ON T0.""LogEntry"" = T1.""LogEntry""
GROUP BY
	T0.""DocEntry"",
	T0.""DocLine"",
	T0.""DocType"",
	T1.""SysNumber"",
	T1.""MdAbsEntry""
)
SELECT
	T1.""AbsEntry"",
	T1.""PickEntry"",
	T2.""PickedQty"",
	T4.""DistNumber"",
	T4.""SysNumber"",
	T4.""AbsEntry"" AS ""SerialAbs""
FROM
	OPKL T0
	INNER JOIN PKL1 T1 ON T0.""AbsEntry"" = T1.""AbsEntry""
	LEFT OUTER JOIN cte_ITL T2 ON T0.""AbsEntry""= T2.""DocEntry"" AND T0.""ObjType"" = T2.""DocType"" AND T1.""PickEntry"" = T2.""DocLine""
    LEFT JOIN ""OSRN"" T4 ON T2.""ItemCode"" = T4.""ItemCode"" AND T2.""SysNumber"" = T4.""SysNumber""
WHERE
	T0.""AbsEntry"" = {pickAbsEntry}
AND T1.""PickEntry"" = {pickLineNum}
;";
                        int serialesCount = 0;

                        List<SimpleBusinessItem> objectList = conn.ExecuteList(query, ref serialesCount);

                        foreach (var item in objectList)
                        {

                            string serialCode = item.Header["DistNumber"];
                            int systemSerialNum = item.Header["SysNumber"];
                            int serialAbs = item.Header["SerialAbs"];
                            // A row is used if it has either a serial code or a positive system
                            // number; only rows lacking both are skipped.
                            if (String.IsNullOrEmpty(serialCode) && systemSerialNum <= 0) continue;
                            // Serial quantities are divided by numPerMsr, like the batch
                            // branch.
                            double pickedQty = item.Header["PickedQty"] / numPerMsr;

                            // Serial sublines are built inline: no released quantity, no bin
                            // (BinAbs -1), and the warehouse code shown as location.
                            var subline = new SubBusinessItemContainer();
                            subline.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = serialCode });
                            subline.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = pickedQty, DataType = PropertyDataType.Double });
                            subline.Properties.Add(new BusinessProperty() { Name = "PickQtty", Value = pickedQty, DataType = PropertyDataType.Double });
                            subline.Properties.Add(new BusinessProperty() { Name = "RelQtty", Value = 0, DataType = PropertyDataType.Double });
                            subline.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{pickedQty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                            subline.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = -1 });
                            subline.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                            subline.Properties.Add(new BusinessProperty() { Name = "Location", Value = whsCode });
                            // code is still 0 in this branch, so every subline built here gets
                            // WMSLineNum 0.
                            subline.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = code });
                            // LineId is the subline count before adding, giving 0, 1, 2, … in
                            // insertion order. This holds only if nothing else removes sublines in
                            // between.
                            subline.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                            subline.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });
                            subline.Properties.Add(new BusinessProperty() { Name = "LineType", Value = "Item", DataType = PropertyDataType.String });
                            // A serial known only by its system number gets its AbsEntry attached,
                            // so it can still be identified without a DistNumber.
                            if (String.IsNullOrEmpty(serialCode) && systemSerialNum > 0)
                                subline.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = serialAbs });
                            line.SubLines.Add(subline);
                        }
                    }
                    else //Items
                    {
                        // Plain items in a bin-less warehouse have no per-row data to read, so the
                        // line's own Quantity and OpenQuantity become a single subline.
                        double pickedQty = line.Properties["Quantity"];
                        double openQuantity = line.Properties["OpenQuantity"];

                        var subline = new SubBusinessItemContainer();
                        // The item code serves as DistNumber, as in the bin-enabled item query,
                        // keeping one key column for every subline type.
                        subline.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = line.Properties["ItemCode"] });
                        subline.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = pickedQty, DataType = PropertyDataType.Double });
                        subline.Properties.Add(new BusinessProperty() { Name = "PickQtty", Value = pickedQty, DataType = PropertyDataType.Double });
                        // Unlike the serial branch, the released quantity here is the line's open
                        // quantity rather than 0.
                        subline.Properties.Add(new BusinessProperty() { Name = "RelQtty", Value = openQuantity });
                        subline.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = $"{pickedQty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                        subline.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = -1 });
                        subline.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                        subline.Properties.Add(new BusinessProperty() { Name = "Location", Value = whsCode });
                        subline.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = code });
                        subline.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                        subline.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });
                        subline.Properties.Add(new BusinessProperty() { Name = "LineType", Value = "Item", DataType = PropertyDataType.String });
                        line.SubLines.Add(subline);
                    }
                }
            }
        }
    }
}
