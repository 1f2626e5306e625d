/*
 * Expands one delivery line that comes from a pick list into sub-lines, one per batch, serial, bin
 * row or plain item, carrying picked and released quantities. With bins enabled it reads the pick
 * list allocation rows by SQL. Otherwise it loads the pick list through the business-object API
 * and walks its batch or serial collections. For catch-weight batches it spreads the picked amount
 * over the picked boxes. Each sub-line is created through an AddSubLine overload; quantities are
 * divided by numPerMsr, which is 1 unless the configuration flag below is set.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Delivery
        {
            /// <summary>
            /// Reads the pick list keys, warehouse, bin, manage type and item from the line's
            /// indexer, so those properties must be present on the line.
            /// </summary>
            public void FillLineDetails(WMSConnection conn, SubBusinessItemContainer line, bool binEnabled = true, bool catchWeight = false)
            {
                int pickAbsEntry = line["PickAbsEntry"];
                int pickLineNum = line["PickLineNum"];
                string whsCode = line["WhsCode"];
                int binAbsEntry = line["PKL2BinAbs"];
                string manageType = line["ManageType"];
                string itemCode = line["ItemCode"];

                // Both checks test the same property, so this is true exactly when the line
                // carries a MngMethod property.
                bool mmGatherRemainingFromSite = line.Properties.Exists(k => k.Name.EqualsICIC("MngMethod")) &&
                    line.Properties.Exists(k => k.Name.EqualsICIC("MngMethod"));

                // True only when MngMethod is "R" and IssuePriBy is 1. It sends serial-managed
                // items to the plain query at the else branch and later blanks every DistNumber.
                bool issuePriBy = mmGatherRemainingFromSite && line.Properties["MngMethod"].Equals("R") && (line.Properties["IssuePriBy"] == 1);

                var su = new CylaLia.Base.SU.SUTools();
                // Held constant at true, so picked quantities are always copied from the pick list
                // rather than starting at 0.
                bool copyPickedItemsFromPickList = true;
                bool deliveryUseSalesUoMFromBaseDocument = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
                // Conversion factor applied to every quantity in the bin-enabled path. For
                // example, with the flag on and numPerMsr 12, a picked quantity of 24 becomes 2 on
                // the sub-line.
                double numPerMsr = (deliveryUseSalesUoMFromBaseDocument ? line["numPerMsr"] : 1);

                if (binEnabled)
                {
                    string qry = "";
                    string binStr = string.Empty;
                    // A bin entry of 0 adds no bin filter, so rows for every bin of the pick line
                    // are returned.
                    if (binAbsEntry != 0) binStr = string.Format("AND T0.\"BinAbs\" = {0} ", binAbsEntry);
                    if (manageType.Equals("B"))
                    {
                        // Batch-managed query. The OBTN join supplies the batch number, and
                        // RelQtty is returned as released plus picked, so it covers the full
                        // allocated amount.
                        qry = string.Format(@"
SELECT 
T0.""ItemCode"", 
T1.""DistNumber"", 
T0.""PickQtty"",
T0.""RelQtty"" + T0.""PickQtty"" AS ""RelQtty"",
T0.""BinAbs"",
T2.""BinCode"" AS ""Location"", 
'True' AS ""Highlighted""
FROM ""PKL2"" T0
    INNER JOIN ""OBTN"" T1 ON T0.""SnBEntry"" = T1.""AbsEntry""
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {0} AND T0.""PickEntry"" = {1} {2}", pickAbsEntry, pickLineNum, binStr);
                    }
                    else if (manageType.Equals("S") && !issuePriBy)
                    {
                        // Serial-managed query. It joins OSRN for the serial number and also
                        // returns the serial's AbsEntry.
                        qry = string.Format(@"
SELECT 
T0.""ItemCode"",
T1.""DistNumber"",
T0.""PickQtty"",
T0.""RelQtty"" + T0.""PickQtty"" AS ""RelQtty"",
T0.""BinAbs"",
T2.""BinCode"" AS ""Location"",
'True' AS ""Highlighted"",
T1.""AbsEntry""
FROM ""PKL2"" T0
    INNER JOIN ""OSRN"" T1 ON T0.""SnBEntry"" = T1.""AbsEntry""
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {0} 
    AND T0.""PickEntry"" = {1} {2}", pickAbsEntry, pickLineNum, binStr);
                    }
                    else
                    {
                        // Fallback for other manage types, and for serials when issuePriBy is set.
                        // There is no number join, so DistNumber is the item code itself.
                        qry = string.Format(@"
SELECT 
T0.""ItemCode"",
T0.""ItemCode"" AS ""DistNumber"",
T0.""PickQtty"",
T0.""RelQtty"" + T0.""PickQtty"" AS ""RelQtty"",
T0.""BinAbs"",
T2.""BinCode"" AS ""Location"",
'True' AS ""Highlighted""
FROM ""PKL2"" T0
    INNER JOIN ""OBIN"" T2 ON T0.""BinAbs"" = T2.""AbsEntry""
WHERE T0.""AbsEntry"" = {0} 
    AND T0.""PickEntry"" = {1} {2}", pickAbsEntry, pickLineNum, binStr);
                    }

                    // Sorts by the table's own RelQtty column, largest first, not by the summed
                    // alias, so the biggest released rows produce sub-lines first.
                    qry += " ORDER BY T0.\"RelQtty\" DESC";

                    int count = 0;
                    List<SimpleBusinessItem> items = conn.ExecuteList(qry, ref count);

                    // Clears every DistNumber so that no specific number is attached to the
                    // sub-lines.
                    if (issuePriBy)
                        items.ForEach(itm => itm.Header["DistNumber"] = string.Empty);

                    items.ForEach(itm =>
                    {
                        string serial = itm.Header["DistNumber"];
                        double pickedQuantity = copyPickedItemsFromPickList ? itm.Header["PickQtty"] : 0;
                        double releasedQuantity = itm.Header["RelQtty"];

                        // Marks the row preselected when anything is picked or released. Because
                        // RelQtty already includes picked, any positive pick also passes the
                        // second test.
                        if (itm.Header.GetValue<double>("PickQtty") > 0 || releasedQuantity > 0)
                            itm.Header["Preselected"] = true;

                        // Catch weight only applies to batches here. Serials and plain items
                        // always take the single AddSubLine at the bottom.
                        if (catchWeight && manageType.Equals("B"))
                        {
                            List<SimpleBusinessItem> pickedBoxes = CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, pickAbsEntry, pickLineNum, serial);
                            if (pickedQuantity > 0 && pickedBoxes.Count > 0)
                            {
                                double alreadyAdded = 0;
                                foreach (SimpleBusinessItem item in pickedBoxes)
                                {
                                    // Compares in decimal so that floating-point remainders do not
                                    // decide whether a box still fits. Example: picked 10 with
                                    // boxes 4, 4, 4 gives full lines of 4 and 4, then the third
                                    // box takes the leftover 2 with released minus 8 as its
                                    // released part.
                                    if ((decimal)pickedQuantity - (decimal)item.Header["Quantity"] >= 0)
                                    {
                                        AddSubLine(conn, line, itm, item.Header["Quantity"] / numPerMsr, 0, 0, numPerMsr);
                                        pickedQuantity -= item.Header["Quantity"];
                                        alreadyAdded += item.Header["Quantity"];
                                    }
                                    else
                                    {
                                        // A box larger than what remains receives only the
                                        // leftover, plus the released amounts not yet covered by
                                        // earlier boxes, and the remainder is zeroed.
                                        AddSubLine(conn, line, itm, pickedQuantity / numPerMsr, Math.Abs(releasedQuantity - pickedQuantity - alreadyAdded) / numPerMsr, (releasedQuantity - alreadyAdded) / numPerMsr, numPerMsr);
                                        pickedQuantity = 0;
                                    }

                                }
                                // Picked quantity left over after all boxes, for example 4 when
                                // picked 10 meets boxes 3 and 3, becomes one more sub-line.
                                // Rounding to 4 places, half away from zero, keeps a residue such
                                // as 0.00004 from producing a line.
                                if (Math.Round(pickedQuantity, 4, System.MidpointRounding.AwayFromZero) > 0)
                                    AddSubLine(conn, line, itm, pickedQuantity / numPerMsr, Math.Abs(releasedQuantity - pickedQuantity - alreadyAdded) / numPerMsr, (releasedQuantity - alreadyAdded) / numPerMsr, numPerMsr);
                                // When the line takes its sales unit from the base document, every
                                // sub-line of the line, not only this row's, gets
                                // QuantityCatchWeight 1.
                                if (line.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && (bool)line["SalesUoMFromBaseDocument"]))
                                    line.SubLines.ForEach(k => k["QuantityCatchWeight"] = 1);
                            }
                            else
                            {
                                // No picked boxes, or nothing picked, falls back to one sub-line
                                // for the whole row.
                                AddSubLine(conn, line, itm, pickedQuantity / numPerMsr, Math.Abs(releasedQuantity - pickedQuantity) / numPerMsr, releasedQuantity / numPerMsr, numPerMsr);
                            }
                        }
                        else
                        {
                            AddSubLine(conn, line, itm, pickedQuantity / numPerMsr, Math.Abs(releasedQuantity - pickedQuantity) / numPerMsr, releasedQuantity / numPerMsr, numPerMsr);
                        }
                    });
                }
                else
                {
                    // Non-bin path: loads the pick list and positions its line cursor on the
                    // requested line number before reading batches or serials.
                    CylaLia.BaseLayer.DI.PickLists docObj = conn.Company.GetBusinessObject(BoObjectTypes.oPickLists);
                    docObj.GetByKey(pickAbsEntry);
                    CylaLia.BaseLayer.DI.PickLists_Lines PKL2 = docObj.Lines;

                    for (int i = 0; i < PKL2.Count; i++)
                    {
                        PKL2.SetCurrentLine(i);
                        if (PKL2.LineNumber == pickLineNum)
                        {
                            break;
                        }
                    }

                    // Stays 0 throughout, so sub-lines from this path carry no bin.
                    int binSysNo = 0;
                    if (manageType.Equals("B"))
                    {
                        CylaLia.BaseLayer.DI.BatchNumbers batches = (CylaLia.BaseLayer.DI.BatchNumbers)PKL2.BatchNumbers;
                        int batchesCount = batches.Count;
                        for (int i = 0; i < batchesCount; i++)
                        {
                            batches.SetCurrentLine(i);
                            // Batch entries without a number are skipped.
                            if (string.IsNullOrEmpty(batches.BatchNumber)) continue;
                            double alreadyPicked = (copyPickedItemsFromPickList ? batches.Quantity / numPerMsr : 0);
                            double released = batches.Quantity / numPerMsr;
                            string batchNumber = batches.BatchNumber;
                            if (catchWeight)
                            {
                                List<SimpleBusinessItem> items = CylaLia.Base.CatchWeight.CatchWeightManager.Manager.GetPickedBoxForPickAndPack(conn, pickAbsEntry, pickLineNum, batchNumber);
                                if (alreadyPicked > 0 && items.Count > 0)
                                {
                                    double alreadyAdded = 0;
                                    // Reset to the undivided batch quantity so it can be reduced
                                    // by box quantities in the same unit; it is divided by
                                    // numPerMsr only when passed to AddSubLine.
                                    alreadyPicked = (copyPickedItemsFromPickList ? batches.Quantity : 0);
                                    foreach (SimpleBusinessItem item in items)
                                    {
                                        if ((decimal)alreadyPicked - (decimal)item.Header["Quantity"] >= 0)
                                        {
                                            AddSubLine(line, whsCode, binSysNo, batchNumber, item.Header["Quantity"] / numPerMsr, 0, 0, numPerMsr);
                                            alreadyPicked -= item.Header["Quantity"];
                                            alreadyAdded += item.Header["Quantity"];
                                        }
                                        else
                                        {
                                            AddSubLine(line, whsCode, binSysNo, batchNumber, alreadyPicked / numPerMsr, Math.Abs(released - (alreadyPicked + alreadyAdded) / numPerMsr), (released - alreadyAdded / numPerMsr), numPerMsr);
                                            alreadyPicked = 0;
                                        }

                                    }
                                    if (Math.Round(alreadyPicked, 4, System.MidpointRounding.AwayFromZero) > 0)
                                        AddSubLine(line, whsCode, binSysNo, batchNumber, alreadyPicked / numPerMsr, Math.Abs(released - (alreadyPicked + alreadyAdded) / numPerMsr), (released - alreadyAdded / numPerMsr), numPerMsr);
                                    if (line.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && (bool)line["SalesUoMFromBaseDocument"]))
                                        line.SubLines.ForEach(k => k["QuantityCatchWeight"] = 1);
                                }
                                else
                                {
                                    // alreadyPicked and released were already divided by numPerMsr
                                    // above, so they are passed as they are.
                                    AddSubLine(line, whsCode, binSysNo, batchNumber, alreadyPicked, Math.Abs(released - alreadyPicked), (released), numPerMsr);
                                }
                            }
                            else
                            {                               
                                AddSubLine(line, whsCode, binSysNo, batchNumber, alreadyPicked, Math.Abs(released - alreadyPicked), (released), numPerMsr);
                            }
                        }
                        // The pick list object is disposed at the end of each manage-type branch,
                        // after its collections have been read.
                        docObj.Dispose();
                    }
                    else if (manageType.Equals("S"))
                    {
                        CylaLia.BaseLayer.DI.SerialNumbers sns = (CylaLia.BaseLayer.DI.SerialNumbers)PKL2.SerialNumbers;
                        int snCount = sns.Count;
                        for (int i = 0; i < snCount; i++)
                        {
                            sns.SetCurrentLine(i);
                            // Skips entries that have neither an internal serial number nor a
                            // positive system serial number.
                            if (string.IsNullOrEmpty(sns.InternalSerialNumber) && !(sns.SystemSerialNumber > 0)) continue;
                            double alreadyPicked = (copyPickedItemsFromPickList ? sns.Quantity : 0);
                            double released = sns.Quantity;
                            // The AbsEntry is looked up from the system number only when the
                            // internal serial is empty; otherwise -1 is passed. Serial quantities
                            // here are not divided by numPerMsr.
                            int snAbsEntry = string.IsNullOrEmpty(sns.InternalSerialNumber) ? CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetAbsEntryForItemSysNumber(conn, itemCode, sns.SystemSerialNumber) : -1;
                            AddSubLine(line, whsCode, binSysNo, sns.InternalSerialNumber, alreadyPicked, Math.Abs(released - alreadyPicked), (released), numPerMsr, sns.SystemSerialNumber, snAbsEntry);
                        }
                        docObj.Dispose();
                    }
                    else
                    {
                        double alreadyPicked = (copyPickedItemsFromPickList ? PKL2.PickedQuantity / numPerMsr : 0);
                        // Released is taken as released plus picked, matching the RelQtty sum used
                        // by the SQL queries. Example: released 3 and picked 2 with factor 1 gives
                        // released 5 and a gap of 3.
                        double released = (PKL2.ReleasedQuantity + PKL2.PickedQuantity) / numPerMsr;
                        AddSubLine(line, whsCode, binSysNo, itemCode, alreadyPicked, Math.Abs(released - alreadyPicked), (released), numPerMsr);
                        docObj.Dispose();
                    }
                }
            }
        }
    }
}
