/*
 * Builds one pick-and-pack delta for a single sub-source of a storage unit, meaning a serial, a
 * batch or a plain quantity. It either appends that delta to a shared list or sets an error
 * message instead. It looks up the matching line on the parent's first child by item and
 * warehouse, and for bin-enabled warehouses it swaps that line for the storage unit's bin line
 * through GetAddLineFromParent. From the chosen line it reads the pick-list keys, base-document
 * keys and unit data. It then checks the quantity against what is still open on that pick line,
 * using PickAndPackUnassignedManager totals and the deltas already collected. The two lists are
 * shared across calls, so earlier calls affect later checks.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        /// <summary>
        /// Reports failure only by assigning errorMsg and adding nothing. A successful call leaves
        /// errorMsg untouched, so a caller that reuses it must reset it first. binEnabled is only
        /// passed on to GetAddLineFromParent, while binEnabledCached must answer BinEnabled(conn,
        /// whsCode).
        /// </summary>
        private static void AddSubSourceDelta(
            SubBusinessItemContainer subSource,
            SubBusinessItemContainer child,
            string suCode,
            string sscc,
            string actionAtTransactionEnd,
            ref string errorMsg,
            WMSConnection conn,
            dynamic translator,
            BusinessItem parent,
            dynamic binEnabled,
            dynamic binEnabledCached,
            string suItemCode,
            string suWhsCode,
            int suBinAbs,
            bool suWhsBinEnabled,
            bool salesUomFromBaseDocConfigValue,
            int pkl2LineNum,
            string rootSU,
            List<PickLineInfo> distinctPickListLinesInfo,
            List<PickAndPackDelta> pickAndPackDeltaCollection)
        {
            // selectedQtyBaseUnit keeps the chosen quantity as given, because selectedQty may
            // later be divided by NumPerMsr into the line's unit.
            double selectedQty = subSource["SelectedQty"];
            double selectedQtyBaseUnit = selectedQty;
            // The sub-source's full quantity is carried unchanged onto the delta as
            // MaxQtyForExistingSU.
            double maxQtyForExistingSU = subSource["Quantity"];
            string serialNumber = string.Empty;
            string batchNumber = string.Empty;
            // DistNumber is read as a serial for type "S" and as a batch for "B". Any other type
            // leaves both strings empty.
            string manageType = child["ManageType"];
            if (manageType.EqualsICIC("S"))
                serialNumber = subSource["DistNumber"];
            if (manageType.EqualsICIC("B"))
                batchNumber = subSource["DistNumber"];

            // Indexing Childs[0] requires the parent to have at least one child. This first lookup
            // uses the storage unit's own item code, not the child's.
            SubBusinessItemContainer line = ((List<SubBusinessItem>)parent.Childs)[0].Properties
                .Where(z => z.GetValue<string>("ItemCode").EqualsICIC(suItemCode) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode))
                .FirstOrDefault();
            // In a bin-enabled warehouse the matched line only supplies its WMSLineNum. The line
            // used is the one GetAddLineFromParent returns for the storage unit's bin, and a null
            // result falls through to the lookups below.
            if (line != null && suWhsBinEnabled)
            {
                int wmsLineNum = (int)line["WMSLineNum"];
                line = GetAddLineFromParent(conn, parent, binEnabled, suBinAbs, wmsLineNum);
            }

            if (line == null)
            {
                // Without bins, a line is matched by the child's item code and the storage unit's
                // warehouse.
                if (!suWhsBinEnabled)
                {
                    line = ((List<SubBusinessItem>)parent.Childs)[0].Properties
                        .Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode))
                        .FirstOrDefault();
                }
                else
                {
                    // With bins, a line already on the storage unit's bin is preferred.
                    line = ((List<SubBusinessItem>)parent.Childs)[0].Properties
                        .Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode) && z.GetValue<int>("PKL2BinAbs") == suBinAbs)
                        .FirstOrDefault();
                    // Failing that, any line for the item and warehouse is taken, and its
                    // WMSLineNum is used to derive a line for the storage unit's bin.
                    if (line == null)
                    {
                        line = ((List<SubBusinessItem>)parent.Childs)[0].Properties
                            .Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode))
                            .FirstOrDefault();
                        if (line != null)
                        {
                            int wmsLineNum = (int)line["WMSLineNum"];
                            line = GetAddLineFromParent(conn, parent, binEnabled, suBinAbs, wmsLineNum);
                        }
                    }
                }
            }

            if (line != null)
            {
                int wmsLineNum = line.GetValue<int>("WMSLineNum");
                double numPerMsr = line.GetValue<double>("NumPerMsr", 1d);
                int pickAbs = line.GetValue<int>("PickAbsEntry");
                int pickLine = line.GetValue<int>("PickLineNum");
                int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                int baseDocLineNum = line.GetValue<int>("BaseDocLineNum");
                int baseDocumentType = line.GetValue<int>("BaseDocumentType");
                string whsCode = line.GetValue<string>("WhsCode");
                int pkl2BinAbs = line.GetValue<int>("PKL2BinAbs");
                string itemCode = line.GetValue<string>("ItemCode");
                string uom = line.GetValue<string>("UoM");
                // The sales unit from the base document is used only when the setting is on, the
                // item is not catch-weight, and the line's unit differs from the item's inventory
                // unit.
                bool useSalesUoMFromBaseDocument = salesUomFromBaseDocConfigValue && !ItemsExtensions.IsCatchWeightItem(conn, itemCode) && !uom.EqualsICIC(ItemsExtensions.GetInventoryUoM(conn, itemCode));
                // Converts to the line's unit, rounded to the configured precision with midpoints
                // away from zero. For example, 12 selected with NumPerMsr 6 gives 2, while
                // selectedQtyBaseUnit stays 12.
                if (numPerMsr != 1d)
                    selectedQty = Math.Round(selectedQty / numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                // && binds tighter than ||, so this fails when the warehouse differs or when the
                // line has a bin other than the storage unit's. A PKL2BinAbs of 0 or less accepts
                // any bin.
                if (!whsCode.EqualsICIC(suWhsCode) || pkl2BinAbs > 0 && pkl2BinAbs != suBinAbs)
                {
                    errorMsg = String.Format(translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"), child.GetValue<string>("ItemCode"), suWhsCode, WarehouseExtensions.BinCode(conn, suBinAbs));
                }
                else
                {
                    // Each PickAbsEntry and PickLineNum pair is recorded once, and only for
                    // bin-enabled warehouses.
                    if (binEnabledCached.BinEnabled(conn, whsCode) && distinctPickListLinesInfo.Where(x => x.PickAbsEntry == pickAbs && x.PickLineNum == pickLine).FirstOrDefault() == null)
                    {
                        PickLineInfo pickLineInfo = new PickLineInfo() { PickAbsEntry = pickAbs, PickLineNum = pickLine };
                        distinctPickListLinesInfo.Add(pickLineInfo);
                    }

                    // NewSuParent is optional on the child, and the value "None" is treated the
                    // same as having no new parent.
                    string newSuMaster = ((List<BusinessProperty>)child.Properties).Exists(prop => prop.Name.EqualsICIC("NewSuParent")) ? child.GetValue<string>("NewSuParent") : string.Empty;
                    string oldSuMaster = suCode;
                    if (newSuMaster.EqualsICIC("None"))
                        newSuMaster = string.Empty;

                    // BinAbs falls back to the storage unit's bin when the line has none.
                    // SysNumber is 0 when the line lacks that property.
                    PickAndPackDelta pickAndPackDeltaCollectionItem = new PickAndPackDelta
                    {
                        PickAndPackEntry = pickAbs,
                        PickAndPackLineNum = pickLine,
                        BaseDocLineNum = baseDocLineNum,
                        BaseDocEntry = baseDocEntry,
                        BaseDocumentType = baseDocumentType,
                        DeltaQuantity = selectedQty,
                        DeltaQuantityBaseUnit = selectedQtyBaseUnit,
                        ItemCode = itemCode,
                        Pkl2LinNum = pkl2LineNum,
                        MngMethod = manageType,
                        BinAbs = pkl2BinAbs > 0 ? pkl2BinAbs : suBinAbs,
                        WhsCode = whsCode,
                        UoMCode = uom,
                        NumPerMsr = numPerMsr,
                        BatchNumber = batchNumber,
                        SerialNumber = serialNumber,
                        SysNumber = ((List<BusinessProperty>)line.Properties).Exists(prop => prop.Name.EqualsICIC("SysNumber")) ? line["SysNumber"] : 0,
                        WMSLineNum = wmsLineNum,
                        MaxQtyForExistingSU = maxQtyForExistingSU,
                        NewSUMaster = newSuMaster,
                        OldSUMaster = oldSuMaster,
                        RootSU = rootSU,
                        UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument,
                        PreAllocated = true
                    };
                    pickAndPackDeltaCollectionItem.SUCode = suCode;
                    pickAndPackDeltaCollectionItem.SSCC = sscc;
                    // The comparison ignores case, and any value other than "AddSU" yields
                    // UpdateSU.
                    if (actionAtTransactionEnd.EqualsICIC("AddSU"))
                        pickAndPackDeltaCollectionItem.ActionType = SuActionType.AddSU;
                    else
                        pickAndPackDeltaCollectionItem.ActionType = SuActionType.UpdateSU;

                    double quantityOrdered = PickAndPackUnassignedManager.GetOrderedForLine(parent, pickAbs, pickLine);
                    double quantityRel = PickAndPackUnassignedManager.GetRelQuantityForLine(parent, pickAbs, pickLine);

                    double quantityPickedBin = 0;
                    double quantityPicked = 0;

                    // For serial and batch items, quantityPicked is the released quantity for this
                    // DistNumber in the storage unit's bin.
                    if (manageType.EqualsICIC("S") || manageType.EqualsICIC("B"))
                    {
                        string batchOrSerial = subSource["DistNumber"];
                        quantityPicked = PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(parent, pickAbs, pickLine, batchOrSerial, suBinAbs);

                        // In bin-enabled warehouses, Pkl2LinNum is overridden by the sub-line with
                        // the same DistNumber, provided that sub-line carries the property.
                        if (binEnabledCached.BinEnabled(conn, whsCode))
                        {
                            var item = line.SubLines.Where(z => z.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial)).FirstOrDefault();
                            if (item != null && ((List<BusinessProperty>)item.Properties).Exists(prop => prop.Name.EqualsICIC("Pkl2LinNum")))
                                pickAndPackDeltaCollectionItem.Pkl2LinNum = item["Pkl2LinNum"];
                        }
                    }
                    // Plain items in bin warehouses subtract what was released for the storage
                    // unit's bin.
                    if (manageType.EqualsICIC("N") && binEnabledCached.BinEnabled(conn, whsCode))
                        quantityPickedBin = PickAndPackUnassignedManager.GetRelQuantityForLineAndBin(parent, pickAbs, pickLine, suBinAbs);

                    // Plain items without bins subtract the whole released quantity, so
                    // quantityRel cancels out below.
                    if (manageType.EqualsICIC("N") && !binEnabledCached.BinEnabled(conn, whsCode))
                        quantityPickedBin = quantityRel;

                    double quantityToPick = PickAndPackUnassignedManager.GetPickedQuantityForLine(parent, pickAbs, pickLine, suCode);

                    // Example: ordered 10, toPick 2, released 5, picked 0, pickedBin 5 gives 10 -
                    // (2 + 5 - 0 - 5) = 8.
                    double quantityRemainingBaseUnit = quantityOrdered - (quantityToPick + quantityRel - quantityPicked - quantityPickedBin);

                    var quantityRemaining = quantityRemainingBaseUnit;
                    // Unlike the division at selectedQty, this multiplies by NumPerMsr. With
                    // NumPerMsr 6, the 8 above becomes 48, which is compared with
                    // DeltaQuantityBaseUnit.
                    if (numPerMsr != 1)
                        quantityRemaining = Math.Round(quantityRemainingBaseUnit * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    if (pickAndPackDeltaCollectionItem.DeltaQuantityBaseUnit > quantityRemaining)
                    {
                        errorMsg = String.Format(translator.Translate("Cannot pick more than {0} for item {1}"), quantityRemaining, itemCode);
                    }
                    else
                    {
                        // A second limit adds this delta to every delta already collected for the
                        // same pick line. For example, an earlier 20 plus this 12 gives 32.
                        double deltaQtyUnderGI = pickAndPackDeltaCollectionItem.DeltaQuantityBaseUnit;
                        deltaQtyUnderGI = deltaQtyUnderGI + pickAndPackDeltaCollection.Where(item => item.PickAndPackEntry == pickAbs && item.PickAndPackLineNum == pickLine).Sum(item => item.DeltaQuantityBaseUnit);

                        // That total is checked against ordered minus toPick, scaled by NumPerMsr
                        // when it is not 1. For example, (10 - 2) * 6 = 48, so 32 passes.
                        double orderedInBaseUnit = quantityOrdered - quantityToPick;
                        if (numPerMsr != 1)
                            orderedInBaseUnit = Math.Round(orderedInBaseUnit * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                        // The delta is appended only when both limits pass. The appended delta
                        // then counts against later calls for the same pick line.
                        if (deltaQtyUnderGI > orderedInBaseUnit)
                        {
                            errorMsg = String.Format(translator.Translate("Cannot pick more than {0} for item {1}"), orderedInBaseUnit, itemCode);
                        }
                        else
                            pickAndPackDeltaCollection.Add(pickAndPackDeltaCollectionItem);
                    }
                }
            }
            else
            {
                // Reached when no line matched in any lookup, including when GetAddLineFromParent
                // returned null.
                errorMsg = String.Format(translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"), child.GetValue<string>("ItemCode"), suWhsCode, WarehouseExtensions.BinCode(conn, suBinAbs));
            }
        }
    }
}
