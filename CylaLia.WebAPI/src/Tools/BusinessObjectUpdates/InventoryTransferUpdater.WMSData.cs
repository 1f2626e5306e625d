/*
 * Rewrites the rows of an inventory transfer that stand for whole storage units into ordinary item
 * rows plus batch or serial records. It does this using the on-hand transactions that the WMS
 * company service reports for each unit. HandleWMSData does the expansion: it reads and changes
 * the INVENTORYTRANSFERROWS, INVENTORYTRANSFERLINESSERIALNUMBERS and
 * INVENTORYTRANSFERSBATCHNUMBERS collections of the same business item, and it checks stock with
 * two SQL queries whose text values pass through EscapeSql. CalculateCopyFromBaseRows gives rows
 * that carry an SUCode but no RelQtty a RelQtty equal to their Quantity, and moves them to the
 * end. CreateMissingObjects returns without creating anything.
 */
using CylaLia.Base.Extensions;
using CylaLia.Core.DI.Database;
using CylaLia.SAP.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Exceptions;
using CylaLia.WMS.API.Services.SUAction;
using SAPbobsCOM;
using CylaLia.BaseLayer.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class InventoryTransferUpdater : BusinessObjectUpdater
    {
        /// <summary>
        /// Returns at once, so no storage-unit objects are created for the transfer, whatever the
        /// action or the askBatchNumber flag.
        /// </summary>
        public override void CreateMissingObjects(SAP.ISAPDataContext sapData, BusinessItem businessItem, Model.Actions action, bool askBatchNumber)
        {
            //do not copy StorageUnits
            return;
        }
        /// <summary>
        /// Handles each transfer row whose ItemType is SU. It validates the row, resolves its
        /// storage unit to the root unit, removes the row and inserts replacement rows and batch or
        /// serial records in its place. Any validation or stock failure throws and ends processing
        /// of the remaining rows. Rows handled before the failure have already been rewritten in
        /// businessItem.
        /// </summary>
        public override void HandleWMSData(SAP.ISAPDataContext sapData, ref BusinessItem businessItem, Model.Login login, bool askBatchNumber)
        {
            // The cast requires the company from the SAP data context to implement IWMSCompany;
            // otherwise an InvalidCastException is thrown before any row is touched.
            IWMSCompany wmsCompany = (IWMSCompany)sapData.GetCompany();

            //remove all StorageUnits
            foreach (var k in businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].ToList())
            {
                // Iterating a ToList snapshot lets the loop remove and insert rows in the live
                // collection. Rows without an ItemType property, or whose ItemType is not SU in
                // any letter case, are left untouched.
                if (!k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU"))
                    continue;

                // An SU row must carry the item code SMARTWMS; any other code is rejected with the
                // row's LineId in the message.
                if (!k.GetValue<string>("ItemCode", null).EqualsICIC("SMARTWMS"))
                {
                    throw new Exception($"Inventory Transfer on line {k.GetValue<int>("LineId")} should not have item type SU!");                   
                }

                // -1 stays the key when the row has no SUCode property or its value is null, in
                // which case GetByKey below is called with -1.
                long SUCode = -1;
                //check if there is SUCode
                if (k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && k["SUCode"] is not null)
                {
                    // The value is parsed from its string form, so a code such as 12a throws here
                    // before any WMS lookup.
                    if (!long.TryParse(k["SUCode"].ToString(), out SUCode))
                    {
                        throw new Exception($"Inventory transfer on line {k.GetValue<int>("LineId")} has a wrong StorageUnitCode: {k["SUCode"]}!");
                    }
                }

                //pick one by one the ItemCode that should be checked is MngTypeWms ( 0 - Batch, 1 - Serial)
                int ManageType = 2;
                // Without an MngTypeWms property ManageType stays 2, which is refused below, so
                // the property is effectively required; only the value 2 is rejected.
                if (k.Properties.Exists(x => x.Name.EqualsICIC("MngTypeWms")))
                {
                    ManageType = k.GetValue<int>("MngTypeWms");
                }

                if (ManageType == 2)
                {
                    throw new Exception($"Inventory transfer on line {k.GetValue<int>("LineId")} has inventory transfer row with unsupported item Type - MngTypeWms");
                }

                //calculate Quantity
                double quantityToSelect = k.GetValue<double>("Quantity");
                // QuantityInSu is the quantity one storage unit holds. A missing property leaves
                // zero, and zero or a negative value throws below, so every later use can rely on
                // it being positive.
                decimal quantityInPackage = decimal.Zero;
                if (k.Properties.Exists(x => x.Name.EqualsICIC("QuantityInSu")))
                {
                    quantityInPackage = k.GetValue<decimal>("QuantityInSu");
                }
                if (quantityInPackage <= decimal.Zero)
                {
                    throw new Exception($"Inventory transfer on line {k.GetValue<int>("LineId")} has inventory transfer row with unsupported item Type - Quantity in Storage Unit");
                }

                //get SU object
                LicensePlate line;

                // The parsed SUCode is the lookup key; the check below treats a unit whose SUCode
                // reads null as not found.
                line = wmsCompany.Services.LicensePlateService.GetByKey(SUCode);
                if (line.GetValue<string>("SUCode", null) is null)
                {
                    throw new Exception($"No Storage Unit found with Code {SUCode}-{k.GetValue<string>("SUCode")} referenced in line {k.GetValue<int>("LineId")} ");
                }
                //get transaction
                var lineTransList = wmsCompany.Services.LicensePlateService.GetOnHandSUTransByItem(line.GetValue<string>("SUCode", null), true);
                // A null list and an empty list are rejected with the same message; the code after
                // this reads lineTransList[0] and so needs at least one entry.
                if (lineTransList is null)
                {
                    throw new Exception($"No transaction found in Storage Unit with Code {line.GetValue<string>("SUCode", null)} referenced in line {k.GetValue<int>("LineId")} ");
                }
                if (lineTransList.Count == 0)
                {
                    throw new Exception($"No transaction found in Storage Unit with Code {line.GetValue<string>("SUCode", null)} referenced in line {k.GetValue<int>("LineId")} ");
                }

                //verify if it is the parent SU or the children SU, all childrens should be back to the inventory
                if (!line.GetValue<string>("SUCode", null).EqualsICIC(lineTransList[0].RootSU))
                {
                    // When the unit named on the row is nested inside another, the first
                    // transaction's RootSU is converted to a key and the root unit replaces it, so
                    // the quantities below come from the outermost unit. Convert.ToInt64 throws a
                    // FormatException when RootSU is not a whole number.
                    line = wmsCompany.Services.LicensePlateService.GetByKey(Convert.ToInt64(lineTransList[0].RootSU));
                    if (line.GetValue<string>("SUCode", null) is null)
                    {
                        throw new Exception($"No Storage Unit found with Code {lineTransList[0].RootSU} referenced in line {k.GetValue<int>("LineId")} ");
                    }
                }

                //remove line
                businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Remove(k);

                // The original SU row has already been removed, so lookups by LineId only find
                // rows added for it. The while body ends with an unconditional break, so it runs
                // at most once and the foreach makes a single pass over the transactions.
                while (quantityToSelect > 0)
                {
                    //foreach line of sulist
                    foreach (var suactionLine in lineTransList)
                    {
                        //do not take the parent (aggregate sus) if we don't have childrens (aggregated SU)                        
                        if (suactionLine.BinAbs == suactionLine.RootSUBinAbs && suactionLine.SUAbs != suactionLine.RootSUAbs & lineTransList.Count > 1)
                        {
                            // Passed over are transactions in the root unit's bin that belong to a
                            // unit other than the root, but only when the list has more than one
                            // transaction; a single transaction is always processed.
                            continue;
                        }

                        //copy row
                        var subLineParent = k.Clone() as SubBusinessItemContainer;                        

                        // lineParent is the remaining row with the same LineId as the removed row,
                        // or null when none remains, and it marks where new rows are inserted.
                        var lineParent = businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].ToList().Find(k => k.GetValue<int>("LineId") == subLineParent["LineId"]);
                        var Line = new SubBusinessItemContainer();
                        // Line starts as a copy of the removed SU row and becomes the quantity row
                        // inserted after lineParent.
                        Line = k.Clone() as SubBusinessItemContainer;

                        //for childrens line
                        if (!(suactionLine.BinAbs == suactionLine.RootSUBinAbs && suactionLine.DocEntry == -1) || (lineTransList.Count == 1))
                        {
                            //get PickQuantity
                            double pickQtty = k.GetValue<double>("PickQtty");
                            // This branch runs for transactions outside the root bin, for those in
                            // it with a DocEntry other than -1, and for any single-transaction
                            // list. prevQuantity is the storage unit's total quantity.
                            double prevQuantity = decimal.ToDouble(line.GetValue<decimal>("Quantity"));
                            // Example: PickQtty 8 and RelQtty 4 give curQuantity 12, which against
                            // a unit holding 10 counts as complete.
                            double curQuantity = pickQtty + k.GetValue<double>("RelQtty");
                            //delete row on original el
                            //Verify if the sum is completed
                            if (curQuantity >= prevQuantity)
                            {
                                //if it is the last one, remove it
                                if ((lineTransList.Count != 1) && (suactionLine.BinAbs != suactionLine.RootSUBinAbs))
                                    businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Remove(Line);
                            }

                            // RelQtty becomes the picked plus released sum when the copy already
                            // has it; otherwise it is added with the unit's quantity instead.
                            if (Line.Properties.Exists(x => x.Name.EqualsICIC("RelQtty")))
                            {
                                Line["RelQtty"] = pickQtty + k.GetValue<double>("RelQtty");
                            }
                            else
                            {
                                Line.AddUserMember("RelQtty", prevQuantity, BoDataInterfaceType.dit_Quantity);
                            }

                            // Pkl2LinNum links the row to this transaction's WMS line.
                            // QuantityInSu carries the per-unit quantity. Each is added as a user
                            // member when the copied row lacks it.
                            if (Line.Properties.Exists(x => x.Name.EqualsICIC("Pkl2LinNum")))
                            {
                                Line["Pkl2LinNum"] = suactionLine.WmsLine;
                            }
                            else
                            {
                                Line.AddUserMember("Pkl2LinNum", suactionLine.WmsLine, BoDataInterfaceType.dit_Numeric);
                            }

                            if (Line.Properties.Exists(x => x.Name.EqualsICIC("QuantityInSu")))
                            {
                                Line["QuantityInSu"] = quantityInPackage;
                            }
                            else
                            {
                                Line.AddUserMember("QuantityInSu", quantityInPackage, BoDataInterfaceType.dit_Numeric);
                            }

                            if (curQuantity >= prevQuantity)
                            {
                                // Once picked plus released reaches the unit's quantity, nothing
                                // more is selected and the row keeps only the surplus.
                                quantityToSelect = 0; //all from SU has been added
                                // The surplus must be at least one unit's quantity. Example:
                                // curQuantity 12, prevQuantity 10 and QuantityInSu 2 give Quantity
                                // 2; with QuantityInSu 5 the surplus of 2 is too small and this
                                // throws.
                                if ((curQuantity - prevQuantity) < (double)quantityInPackage)
                                {
                                    throw new Exception($"All SU Was not taken out from the original SU {line.GetValue<string>("SUCode", null)} - Line LineId-{k.GetValue<int>("LineId").ToString()}"); ;
                                }
                                Line["Quantity"] = curQuantity - prevQuantity;
                            }
                            //if there is nothing then put the quantityInSu                            
                            if (Line.GetValue<decimal>("Quantity") <= decimal.Zero)
                            {
                                // A zero or negative Quantity, whether copied from the SU row or
                                // computed above, is replaced by one unit's quantity.
                                Line["Quantity"] = quantityInPackage;
                            }
                            
                            //copy row if quantityToSelect is bigger than zero
                            if (quantityToSelect > 0.0)
                            {                  
                                // While quantity is still to be selected, a second copy with
                                // RelQtty 0 and Pkl2LinNum -1 is inserted after lineParent and
                                // becomes the new anchor. The order therefore ends as lineParent,
                                // this copy, then Line.
                                var secLine = new SubBusinessItemContainer();
                                secLine = Line.Clone() as SubBusinessItemContainer;

                                //put custom properties to zero / prevent the copy of this
                                secLine.AddUserMember("RelQtty", 0.00, BoDataInterfaceType.dit_Quantity);
                                secLine.AddUserMember("Pkl2LinNum", -1, BoDataInterfaceType.dit_Numeric);

                                businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Insert(businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].IndexOf(lineParent) + 1, secLine);
                                lineParent = secLine;
                            }
                            //push the correct record to SAP without pick entry
                            businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Insert(businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].IndexOf(lineParent) + 1, Line);
                        }

                        //Searching For Batch / Serial when there are no child
                        if (!(suactionLine.BinAbs == suactionLine.RootSUBinAbs && suactionLine.DocEntry != -1) && !(lineTransList.Count == 1))
                        {
                            //get Qty in package and Total Qty
                            double prevQuantity = decimal.ToDouble(line.GetValue<decimal>("Quantity"));
                            // This branch runs only for lists with more than one transaction, and
                            // not for a transaction in the root bin with a DocEntry other than -1.
                            // Transactions outside the root bin pass both this and the previous
                            // branch. batchOrSerial is the batch or serial number the transaction
                            // carries.
                            var batchOrSerial = suactionLine.DistNumber;
                            // availableInLine sums the OnHandQty of batch/serial-unit transactions
                            // with this number. For a transaction in the root bin that is not a
                            // batch/serial unit and whose SUAbs is not 1, only those in the same
                            // bin with TransType other than 255 count; otherwise, those of a
                            // different item code count.
                            decimal availableInLine;

                            //a parent batch/serial cannot be aggregated at root level
                            if (lineTransList.Exists(z => !z.BatchSerialSU && z.ItemCode.EqualsICIC(k.GetValue<string>("ItemCode")) && z.DistNumber.EqualsICIC(batchOrSerial)))
                            {
                                // A number that also appears on a transaction of the same item
                                // that is not a batch/serial unit is passed over entirely.
                                continue;
                            }

                            //Search for batch / serial inside lineTransList which is inside the child
                            if (!(suactionLine.BinAbs == suactionLine.RootSUBinAbs && suactionLine.SUAbs != 1 && suactionLine.BatchSerialSU == false))
                            {
                                //get OnHandQuantityByBatchSerialOrBin and quantity in that SU
                                availableInLine = Convert.ToDecimal(lineTransList.Where(z => z.DistNumber.EqualsICIC(batchOrSerial) && z.BatchSerialSU == true && !z.ItemCode.EqualsICIC(k.GetValue<string>("ItemCode"))).Sum(w => Convert.ToDouble(w.OnHandQty)));
                            }
                            else
                            {
                                //get OnHandQuantityByBatchSerialOrBin and quantity in that SU
                                availableInLine = Convert.ToDecimal(lineTransList.Where(z => z.DistNumber.EqualsICIC(batchOrSerial) && z.BatchSerialSU == true && z.TransType != 255 && z.SUBinAbs == suactionLine.BinAbs).Sum(w => Convert.ToDouble(w.OnHandQty)));
                            }

                            // totalAvailable is stock minus quantities already claimed by records
                            // without FromSUCode. currentTotal is the same figure for serial
                            // items; for batches it subtracts only records in this transaction's
                            // bin.
                            var totalAvailable = decimal.Zero;
                            var currentTotal = decimal.Zero;

                            //Check OnHand Quantity in all bins - selecting the minimum between disTotal and quantity in bin
                            if (IsSerialManagedItem(k.GetValue<string>("ItemCode"), k.GetValue<string>("WhsCode")))
                            {
                                // For serial items, the quantity already used is the sum over
                                // serial records of this item and number that have no FromSUCode
                                // property.
                                var totalUsedValue = businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERLINESSERIALNUMBERS"].Where(z => z.GetValue<string>("ItemCode").EqualsICIC(k.GetValue<string>("ItemCode")) && z.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && !((List<BusinessProperty>)z.Properties).Exists(w => w.Name.EqualsICIC("FromSUCode"))).Sum(w=>w.GetValue<int>("Quantity"));

                                // The query sums serial quantities for this item, warehouse and
                                // number in the WMS bin tables. When no row comes back,
                                // FirstOrDefault yields null and Convert.ToDecimal turns it into
                                // 0.
                                var seriaDist = Convert.ToDecimal(sapData.ExecuteQuery<object>(@$"SELECT SUM(""Quantity"") AS ""SERIALS"" 
                                                        FROM OSRQ 
                                                        INNER JOIN [@CTWMS_OOBPS] P_OOBPS ON P_OOBPS.DocEntry= OSRQ.MdAbsEntry 
                                                        INNER JOIN OIBT ON OIBT.ItemCode=OSRQ.ItemCode AND OIBT.AbsEntry=OSRQ.SysNumber 
                                                        INNER JOIN @CTWMS_OOBIN ON @CTWMS_OOBIN.""DocEntry""=P_OOBPS.""U_CTWMS_BCD1""
                                                        INNER JOIN @CTWMS_OBIN ON @CTWMS_OBIN.""DocEntry""=@CTWMS_OOBIN.""DocEntry"" AND @CTWMS_OOBIN.U_CTWMS_LINENUMBER=@CTWMS_OBIN.""U_CTWMS_LINENUMBER""
													    WHERE OSRQ.ItemCode='{EscapeSql(k.GetValue<string>("ItemCode"))}' AND P_OOBPS.""U_CTWMS_WHC"" ='{EscapeSql(k.GetValue<string>("WhsCode"))}' AND numperqty>0 AND OSRQ.DistNumber='{EscapeSql(batchOrSerial)}' AND P_OOBPS.""U_CTWMS_OBT""='4' AND @CTWMS_OOBIN.U_CTWMS_BINABS=@CTWMS_OBIN.U_CTWMS_BINABS
													    GROUP BY OSRQ.DistNumber;").FirstOrDefault(whtot => whtot is not null ));

                                // Zero, including the no-row case, means the number is not in this
                                // warehouse and bin.
                                if(Convert.ToDecimal(seriaDist)==0)
                                {
                                    throw new Exception($"{batchOrSerial} is not available in this warehouse and in the selected bin ({k.GetValue<string>("FromBinCode")})");
                                }

                                // Example: 3 serial units in stock with 1 already recorded leave 2
                                // for both totals.
                                totalAvailable = seriaDist - Convert.ToDecimal(totalUsedValue);

                                currentTotal = seriaDist - Convert.ToDecimal(totalUsedValue);                                
                            }
                            else
                            {
                                // For batch items, the stock comes from the pick-list tables for
                                // this batch, item, warehouse and the row's BinAbs; a missing
                                // result again becomes 0 and throws below.
                                var batchTotalInWarehouse = Convert.ToDecimal(sapData.ExecuteQuery<object>(@$"SELECT 
                                                                                                SUM(PQT1.""Quantity"") AS ""BATCH"" 
                                                                                                FROM 
                                                                                                OPQT T0  
                                                                                                INNER JOIN PQT1 ON T0.AbsEntry = PQT1.AbsEntry 
                                                                                                LEFT JOIN OIBT ON T0.""ItemCode"" = OIBT.""ItemCode"" AND OIBT.""BatchNum"" = PQT1.""BatchNum"" 
                                                                                                AND OIBT.""WhsCode"" = T0.""WhsCode"" AND PQT1.""BinAbs"" = OIBT.""BinAbs"" AND PQT1.""BatchNum"" IS NOT NULL 
                                                                                                INNER JOIN OHPS T3 ON T0.""PickStatus"" = T3.""PrcCode"" 
                                                                                                LEFT JOIN OBTN ON OIBT.""SysNumber"" = OBTN.""SysNumber"" AND OIBT.""ItemCode"" = OBTN.""ItemCode"" 
                                                                                                LEFT JOIN OBIN ON OBIN.""AbsEntry"" = OIBT.""BinAbs"" 
                                                                                                WHERE PQT1.""BatchNum""='{EscapeSql(batchOrSerial)}' AND T0.""ItemCode""='{EscapeSql(k.GetValue<string>("ItemCode"))}' AND T0.""WhsCode""='{EscapeSql(k.GetValue<string>("WhsCode"))}' AND OIBT.""BinAbs""={k.GetValue<int>("BinAbs")}").FirstOrDefault(whtot => whtot is not null));

                                if (batchTotalInWarehouse == 0)
                                {
                                    throw new Exception($"{batchOrSerial} is not available in this warehouse and in the selected bin ({k.GetValue<string>("FromBinCode")})");
                                }

                                // Example: 20 in stock, with 5 recorded in another bin and 3 in
                                // this bin, gives totalAvailable 12 and currentTotal 17.
                                totalAvailable = batchTotalInWarehouse - Convert.ToDecimal(businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERSBATCHNUMBERS"].Where(z => z.GetValue<string>("ItemCode").EqualsICIC(k.GetValue<string>("ItemCode")) && z.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial) && !((List<BusinessProperty>)z.Properties).Exists(w => w.Name.EqualsICIC("FromSUCode"))).Sum(w => w.GetValue<decimal>("Quantity")));

                                currentTotal = batchTotalInWarehouse - Convert.ToDecimal(businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERSBATCHNUMBERS"].Where(z => z.GetValue<string>("ItemCode").EqualsICIC(k.GetValue<string>("ItemCode")) && z.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial) && z.GetValue<int>("BinAbs") == suactionLine.BinAbs && !((List<BusinessProperty>)z.Properties).Exists(w => w.Name.EqualsICIC("FromSUCode"))).Sum(w => w.GetValue<decimal>("Quantity")));
                            }

                            //take this record
                            if (availableInLine > 0 && availableInLine <= (Convert.ToDecimal(prevQuantity) - (decimal)quantityInPackage))
                            {
                                // Transactions whose stock is positive but no more than
                                // prevQuantity minus one unit's quantity are passed over. Example:
                                // prevQuantity 10 and QuantityInSu 4 give a limit of 6, so
                                // availableInLine 5 is skipped and 7 is taken.
                                continue;
                            }

                            decimal Qty;

                            // Qty is one unit's quantity when stock was found; otherwise it is the
                            // zero or negative sum.
                            if (availableInLine > 0)
                            {
                                Qty = quantityInPackage;
                            }
                            else
                            {
                                Qty = availableInLine;
                            }

                            var subLine = new SubBusinessItemContainer();
                            // subLine is a fresh copy of the removed SU row that collects the
                            // storage-unit fields below.
                            subLine = k.Clone() as SubBusinessItemContainer;

                            //createBatchNumberRecord using a defined BatchSerialnumber
                            if (IsSerialManagedItem(k.GetValue<string>("ItemCode"), k.GetValue<string>("WhsCode")))
                            {
                                // ProductionOrderUpdater creates the record from the row,
                                // transaction, quantity, root unit and row copy; the last argument
                                // tells it whether the business item has a Number property. This
                                // happens before the stock checks below, so a throw there follows
                                // record creation.
                                ProductionOrderUpdater.CreateSerialNumberRecord(ref businessItem, k, suactionLine, Qty, line, subLineParent, businessItem.Properties.Exists(z => z.Name.EqualsICIC("Number")));
                            }
                            else
                            {
                                ProductionOrderUpdater.CreateBatchNumberRecord(businessItem, k, suactionLine, Qty, line, subLineParent, businessItem.Properties.Exists(z => z.Name.EqualsICIC("Number")));
                            }

                            // A Qty above currentTotal means the number's free stock cannot cover
                            // it.
                            if (Qty > (currentTotal))
                            {
                                throw new Exception($"No enough OnHandQuantity for using SU {line.GetValue<string>("SUCode", null)} - since we have only RelQty-{currentTotal.ToString()} from original Quantity-{quantityInPackage.ToString()}"); ;
                            }

                            // These user members tie the row copy to the root unit and this WMS
                            // line, with RelQtty set to the selected Qty.
                            subLine.AddUserMember("FromSUCode", decimal.ToInt64(line.GetValue<long>("SUCode")), BoDataInterfaceType.dit_Numeric);
                            subLine.AddUserMember("FromSUAbsEntry", decimal.ToInt32(line.GetValue<int>("AbsEntry")), BoDataInterfaceType.dit_Numeric);
                            subLine.AddUserMember("RelQtty", Qty, BoDataInterfaceType.dit_Quantity);
                            subLine.AddUserMember("Pkl2LinNum", suactionLine.WmsLine, BoDataInterfaceType.dit_Numeric);
                            subLine.AddUserMember("QuantityInSu", quantityInPackage, BoDataInterfaceType.dit_Numeric);

                            //Remove Quantity
                            quantityToSelect -= double.Parse(Qty.ToString());

                            // quantityToSelect has been reduced by Qty through its string form.
                            // Qty can fall below one unit's quantity only when availableInLine was
                            // zero or less, since otherwise Qty equals quantityInPackage; then
                            // this throws.
                            if (Qty < quantityInPackage)
                            {
                                if (availableInLine > 0)
                                {
                                    throw new Exception($"Not enough quantity in storage unit {line.GetValue<string>("SUCode", null)} - should be {quantityInPackage.ToString()} - available only {totalAvailable.ToString()}");
                                }
                                else
                                {
                                    throw new Exception($"Not enough quantity in bin/warehouse - {batchOrSerial} not available - should be {quantityInPackage.ToString()}");
                                }
                            }

                            // With no free stock left for this bin, the transaction is passed over
                            // after its record has been created.
                            if (currentTotal <= decimal.Zero)
                            {
                                continue;
                            }

                            // The match is case-sensitive and by substring, so FromSUCode, added
                            // above, is removed together with any SUCode. SUCode is then added
                            // back as the root unit's code string.
                            subLine.Properties.RemoveAll(k => k.Name.Contains("SUCode"));

                            subLine.AddUserMember("SUCode", line.GetValue<string>("SUCode", null), BoDataInterfaceType.dit_Varchar, 254);
                            subLine.AddUserMember("ManageType", ManageType, BoDataInterfaceType.dit_Numeric);

                            // The first transaction that gets this far ends the pass over
                            // lineTransList.
                            break;
                        }                        
                    }
                    // Leaves the while loop after one pass, even when quantityToSelect is still
                    // positive.
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces each row that has a non-null SUCode, a Quantity key and no RelQtty with a copy
        /// whose RelQtty equals its Quantity, appended at the end. Other rows keep their positions,
        /// and the moved rows follow them in their original relative order.
        /// </summary>
        public override void CalculateCopyFromBaseRows(ref BusinessItem businessItem, List<string> ignoreFields)
        {
            foreach (var k in businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].ToList())
            {
                if (k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && k["SUCode"] is not null)
                {
                    // Rows without a Quantity key stay where they are.
                    if (!k.Keys().Contains("Quantity"))
                        continue;
                    
                    // A row that already has RelQtty is left in place, so a second run moves no
                    // rows.
                    if (k.Properties.Exists(x => x.Name.EqualsICIC("RelQtty")))
                        continue;

                    var s = k.Clone() as SubBusinessItemContainer;
                    s.AddUserMember("RelQtty", k.GetValue<decimal>("Quantity"), BoDataInterfaceType.dit_Quantity);

                    businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Remove(k);
                    // Inserting at Count appends the copy after every other row.
                    businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Insert(businessItem.SubBusinessItemContainerCollection["INVENTORYTRANSFERROWS"].Count, s);
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal in the queries
        /// above; null passes through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
