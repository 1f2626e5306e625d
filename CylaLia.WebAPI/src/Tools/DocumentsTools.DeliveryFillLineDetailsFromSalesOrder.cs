/*
 * Fills a delivery line's batch or serial sublines from the inventory transaction log of its base
 * sales order line. FillLineDetailsFromSalesOrder reads the line's warehouse, item and base keys
 * and decides whether pick-list quantities can be copied. Only for bin-enabled warehouses does it
 * query the log, joined to batch or serial and bin tables, adding one preselected subline per
 * returned row through AddSubLine. For catch-weight items it also totals the picked boxes per
 * batch and lowers the line's ordered and open quantities. IsSalesUoMFromBaseDoc only reads a flag
 * from the line.
 */
namespace CylaLia.WebAPI.Tools
{
    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.SU;
    using CylaLia.Core;
    using CylaLia.Core.DI;
    using CylaLia.Tools.WMSConfiguration;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using SAPbobsCOM;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        internal partial class Delivery
        {
                public void FillLineDetailsFromSalesOrder(Connection.WMSConnection conn, Model.BusinessItem.SubBusinessItemContainer line, bool binEnabled, bool copyPickedItemsFromPickList, bool useDeliveryUom, bool catchWeightItem)
                {
                    string warehouse = line["WhsCode"];
                    string manageType = line["ManageType"];
                    string itemCode = line["ItemCode"];
                    bool catchWeight = catchWeightItem;

                    int baseEntry = line["BaseDocEntry"];
                    int baseLine = line["BaseDocLineNum"];

                    string with = conn.GetWithNoLock();

                    SUTools sutools = new SUTools();

                    if (copyPickedItemsFromPickList)
                    {
                        // Counts pick list rows for this base line, using the same document type
                        // 17 that the log queries below filter on.
                        int rowCount = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"PKL1\" {with} WHERE \"BaseObject\" = 17 AND \"OrderEntry\" = {baseEntry} AND \"OrderLine\" = {baseLine}");
                        if (rowCount == 0)
                        {
                            // With no pick list rows the flag is cleared, so every PickQtty read
                            // later counts as zero and Quantity gets nothing added.
                            copyPickedItemsFromPickList = false;
                        }
                    }

                    // Divisor that turns stock quantities into delivery units, e.g. PickQtty 24
                    // with numPerMsr 12 adds 2 to Quantity; it stays 1 when the delivery UoM is
                    // not used.
                    double numPerMsr = useDeliveryUom ? line["numPerMsr"] : 1;

                    if (binEnabled)
                    {
                        #region Batch Items
                        // Single quotes are doubled because warehouse and item code are spliced
                        // into the SQL text, while baseLine goes in as parameter @p0.
                        string sqlWarehouse = warehouse?.Replace("'", "''");
                        string sqlItemCode = itemCode?.Replace("'", "''");
                        string query = "";
                        // Per batch and bin: PickQtty is the allocated quantity and RelQtty is
                        // released plus allocated. Only bins of the line's warehouse with positive
                        // on-hand stock are kept. Transactions match either as the document itself
                        // or through its base document.
                        if (manageType.Equals("B"))
                        {
                            query = $@"
select max(T1.""ItemCode"") as ""ItemCode"" ,T2.""DistNumber"", sum(T1.""AllocQty"") AS ""PickQtty"",
sum(T1.""ReleaseQty"" + T1.""AllocQty"") AS ""RelQtty"",
max(T3.""BinAbs"") AS ""BinAbs"" ,
max(T4.""BinCode"") AS ""Location"", 
'True' AS ""Highlighted""

from ""OITL"" T0 {with}
	inner join ""ITL1"" T1 {with} on T0.""LogEntry""=T1.""LogEntry""
	inner join ""OBTN"" T2 {with} on T1.""MdAbsEntry""=T2.""AbsEntry"" 
	inner join ""OBBQ"" T3 {with} on T1.""MdAbsEntry"" = T3.""SnBMDAbs"" and T3.""OnHandQty"">0
    inner join ""OBIN"" T4 {with} on T3.""BinAbs"" = T4.""AbsEntry"" and T4.""WhsCode"" = '{sqlWarehouse}'

where ((""DocEntry""={baseEntry} and ""DocLine""=@p0 and ""DocType"" in ('17')) or (""BaseEntry""={baseEntry} and ""BaseLine""=@p0 and ""BaseType"" in ('17'))) and T1.""ItemCode""='{sqlItemCode}'

group by T2.""DistNumber"",T4.""AbsEntry"" ";
                        }
                        else if (manageType.Equals("S"))
                        {
                            // Per serial number and bin, with the serial's AbsEntry added. The bin
                            // joins are LEFT, but the OnHandQty > 0 test in WHERE still drops
                            // serials without a bin quantity. Only transactions recorded on the
                            // document itself match.
                            query = $@"
select max(T1.""ItemCode"") as ""ItemCode"" ,T2.""DistNumber"", sum(T1.""AllocQty"") AS ""PickQtty"",
sum(T1.""ReleaseQty"" + T1.""AllocQty"") AS ""RelQtty"",
max(T3.""BinAbs"") AS ""BinAbs"" ,
max(T4.""BinCode"") AS ""Location"", 
'True' AS ""Highlighted"",
max(T2.""AbsEntry"") as ""AbsEntry""

from ""OITL"" T0 {with}
	inner join ""ITL1"" T1 {with} on T0.""LogEntry""=T1.""LogEntry""
	inner join ""OSRN"" T2 {with} on T1.""MdAbsEntry""=T2.""AbsEntry"" 
	LEFT JOIN ""OSBQ"" T3 {with} ON T3.""SnBMDAbs"" = T2.""AbsEntry"" 
	LEFT JOIN ""OBIN"" T4 {with} ON T4.""AbsEntry"" = T3.""BinAbs"" and T4.""WhsCode"" = '{sqlWarehouse}'
where ""DocEntry""={baseEntry} and ""DocLine""=@p0 and T1.""ItemCode""='{sqlItemCode}' and ""DocType"" in ('17') AND T3.""OnHandQty"" > 0
group by T2.""DistNumber"",T4.""AbsEntry"" ";
                        }
                        // Any manage type other than B or S leaves the line unchanged; manageType
                        // must not be null, as Equals is called on it.
                        if (string.IsNullOrEmpty(query))
                            return;
                        // Rows come largest released quantity first, so sublines are added in that
                        // order.
                        query += " ORDER BY max(T1.\"ReleaseQty\") DESC";

                        var fetchedCount = 0;
                        List<Model.BusinessItem.SimpleBusinessItem> fromDbase = conn.ExecuteList(query, CylaLia.Connection.WMSConnection.Args(baseLine), out fetchedCount);

                        double quantittyPices = 0;
                        int CWboxes = 0;
                        fromDbase.ForEach((itm) =>
                        {
                            string distNumber = itm.Header["DistNumber"];
                            double pickedQTYForBatch = copyPickedItemsFromPickList ? itm.Header["PickQtty"] : 0;
                            // Quantity accumulates picked amounts across all rows, in delivery
                            // units.
                            line["Quantity"] += copyPickedItemsFromPickList ? (itm.Header["PickQtty"] / numPerMsr) : 0;

                            double quantity = itm.Header["RelQtty"];

                            // Rows with neither a released nor a picked quantity get no subline.
                            if (quantity != 0 || pickedQTYForBatch!=0)
                            {
                                // Passes picked, remaining and released quantities in delivery
                                // units, e.g. RelQtty 30, PickQtty 10 and numPerMsr 10 give 1, 2
                                // and 3.
                                AddSubLine(conn, line, itm, pickedQTYForBatch/numPerMsr, Math.Abs(quantity - pickedQTYForBatch)/ numPerMsr, quantity/numPerMsr, numPerMsr);

                                var lastSubline = line.SubLines.LastOrDefault();
                                lastSubline["Preselected"] = true;
                                lastSubline["QuantityCatchWeight"] = 0;
                            }

                            // Box lookup runs for every row, including rows that got no subline.
                            if (catchWeight)
                            {
                                var docEntry = line["BaseDocEntry"];
                                var lineNum = line["BaseDocLineNum"];
                                var baseDocType = line["BaseDocumentType"];

                                var boxes = Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForSalesOrder(conn, docEntry, lineNum, distNumber);
                                if (boxes.Count > 0)
                                {
                                    // Box quantities are summed, rounded to the configured
                                    // precision and negated, so quantittyPices ends as a negative
                                    // total.
                                    quantittyPices += Math.Round(((List<Model.BusinessItem.SimpleBusinessItem>)boxes).Sum(k => k.Header.GetValue<double>("Quantity")), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero) * -1;
                                    CWboxes += boxes.Count;
                                }
                            }
                        });
                        if (catchWeight && quantittyPices != 0)
                        {
                            // Example: Ordered 10, NumPerMsr 2 and 3 boxes weighing 6 give
                            // quantittyPices -6, orderedWITHCatchW 10 - 3 = 7, and 7 - 3 boxes = 4
                            // for both OpenQuantity and Ordered.
                            double orderedWITHCatchW = line.GetValue<double>("Ordered") + Math.Round(quantittyPices / line.GetValue<double>("NumPerMsr"), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            double orderedWOTHCatchW = orderedWITHCatchW - CWboxes;
                            line["OpenQuantity"] = orderedWOTHCatchW;
                            line["Ordered"] = orderedWOTHCatchW;
                        }
                        #endregion
                    }
                }
            private bool IsSalesUoMFromBaseDoc(Model.BusinessItem.SubBusinessItemContainer line)
            {
                // A line without this field counts as false.
                return line.GetValue<bool>("SalesUoMFromBaseDocument", false);
            }
        }
    }
}
