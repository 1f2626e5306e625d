/*
 * Turns the item contents of a license plate (SU) into pick-and-pack deltas for a pick document,
 * inside the partial PickAndPackController. LicensePlateAssignmentContext carries the connection,
 * parent pick document, SU warehouse and bin, line numbers, config flags and the two output lists.
 * AssignLicensePlate walks every item line of the SU and each sub line with a non-zero selected
 * quantity. For each one it finds a matching parent pick line, checks warehouse, bin and remaining
 * quantity, then appends a PickAndPackDelta to the shared collection or records a translated
 * message in errorMsg. The context must be filled before AssignLicensePlate runs, and the caller
 * reads errorMsg and the lists afterwards.
 */
namespace CylaLia.WebAPI.Controllers
{
    using Base;
    using CylaLia.WMS.API.Services.SUAction;
    using Model.BusinessItem;
    using Model.TimeActionFilter;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Tools.Extensions;
    using Tools;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.Extensions.Warehouse;

    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        /// The state the SU assignment shares with the request it serves (the locals of UpdateSingleItemOnPaPFromSU).
        private sealed class LicensePlateAssignmentContext
        {
            internal CylaLia.Connection.WMSConnection conn;
            internal BusinessItem parent;
            internal CylaLia.Tools.Translations.Translator translator;
            internal ControllerTools.BinEnabledCached binEnabledCached;
            /// <summary>
            /// Collects each PickAbsEntry and PickLineNum pair touched in a bin-enabled warehouse;
            /// AssignLicensePlate adds a pair only when it is not already present.
            /// </summary>
            internal List<PickLineInfo> distinctPickListLinesInfo;
            /// <summary>
            /// Output list of deltas; entries already in it also count toward the cumulative
            /// per-pick-line limit checked for every new delta.
            /// </summary>
            internal List<CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta> pickAndPackDeltaCollection;
            internal string suWhsCode, rootSU;
            /// <summary>
            /// suBinAbs replaces a parent line bin of zero or less in the delta and must equal any
            /// positive line bin. wmsLineNumForSingleItem selects the first candidate parent line,
            /// and pkl2LineNum is the default Pkl2LinNum of each delta.
            /// </summary>
            internal int suBinAbs, wmsLineNumForSingleItem, pkl2LineNum;
            /// <summary>
            /// suWhsBinEnabled switches the parent-line search to bin-aware matching;
            /// salesUomFromBaseDocConfigValue is one of three conditions for
            /// UseSalesUoMFromBaseDocument.
            /// </summary>
            internal bool binEnabled, suWhsBinEnabled, salesUomFromBaseDocConfigValue;
        }

        private sealed partial class LicensePlateAssignment
        {
            internal LicensePlateAssignmentContext context;
            /// <summary>
            /// Holds the last message set during AssignLicensePlate; the method never resets it, so
            /// a reused instance keeps older messages unless the caller clears it.
            /// </summary>
            internal string errorMsg;

            /// <summary>
            /// Returns false on every path that does not throw, so the outcome is carried by
            /// errorMsg and the context lists. Expects stu.Childs[0] to hold the SU lines and
            /// context.parent.Childs[0] to hold the pick lines.
            /// </summary>
            internal bool AssignLicensePlate(LicensePlate stu)
            {
                // Only lines whose ItemType is IT, compared case-insensitively, are processed;
                // other line types in the SU are ignored.
                List<SubBusinessItemContainer> itemLines = stu.Childs[0].Properties.Where(lpl => lpl.Properties.GetValue<string>("ItemType").EqualsICIC("IT")).ToList();

                // The catch-weight check covers all item lines before any delta for this SU is
                // built, so one such item rejects the whole SU with an exception.
                if (itemLines.Any(k => ItemsExtensions.IsCatchWeightItem(context.conn, k.GetValue<string>("ItemCode"))))
                    throw new Exception("SU with Catch Weight item is not supported.");

                string suCode = stu["SUCode"];
                string sscc = stu["SSCC"];
                string actionAtTransactionEnd = stu.Header["ActionAtTransactionEnd"];

                // The returns inside the nested delegates only end the current sub line; later sub
                // lines and item lines are still processed, so errorMsg holds the last failure
                // while deltas for passing sub lines stay in the collection.
                itemLines.ForEach(delegate(SubBusinessItemContainer child)
                {
                    //Assign Properties
                    List<SubBusinessItemContainer> sublines = child.SubLines.Where((SubBusinessItemContainer lpl) => !lpl.Properties.Exists(delegate(BusinessProperty e)
                    {
                        return e.Name.EqualsICIC("SelectedQty");
                    })).ToList<SubBusinessItemContainer>();

                    sublines.ForEach(delegate(SubBusinessItemContainer k)
                    {
                        k["SelectedQty"] = k["Quantity"];
                    });

                    // Sub lines whose selected quantity is zero produce no delta.
                    child.SubLines.Where((SubBusinessItemContainer q) => (q["SelectedQty"] != 0f)).ToList().ForEach(delegate(SubBusinessItemContainer subSource)
                    {
                        double selectedQty = subSource["SelectedQty"];
                        // Keeps the undivided quantity; the pick limits below are checked against
                        // this base-unit value, while selectedQty is divided by NumPerMsr.
                        double selectedQtyBaseUnit = selectedQty;
                        double quantity = subSource["Quantity"];

                        var serialNumber = string.Empty;
                        var batchNumber = string.Empty;
                        string manageType = child["ManageType"];
                        if (manageType.EqualsICIC("S"))
                        {
                            serialNumber = subSource["DistNumber"];
                        }
                        if (manageType.EqualsICIC("B"))
                        {
                            batchNumber = subSource["DistNumber"];
                        }

                        // First try: the parent line with the request's WMS line number. In a
                        // bin-enabled SU warehouse it is replaced by what GetAddLineFromParent
                        // returns for the SU bin, which may be null.
                        var line = context.parent.Childs[0].Properties.Where(z => z.GetValue<int>("WMSLineNum") == context.wmsLineNumForSingleItem).FirstOrDefault();
                        if (line != null && context.suWhsBinEnabled)
                        {
                            int parentWmsLineNum = (int)line["WMSLineNum"];
                            line = GetAddLineFromParent(context.conn, context.parent, context.binEnabled, context.suBinAbs, parentWmsLineNum);
                        }
                        // Fallback: match by item code and SU warehouse. When bins apply, a line
                        // already in the SU bin is preferred; otherwise any line for the item and
                        // warehouse is passed through GetAddLineFromParent for the SU bin.
                        if (line == null)
                        {
                            if (!context.suWhsBinEnabled)
                            {
                                line = context.parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(context.suWhsCode)).FirstOrDefault();
                            }
                            else
                            {
                                line = context.parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(context.suWhsCode) && z.GetValue<int>("PKL2BinAbs") == context.suBinAbs).FirstOrDefault();
                                if (line == null)
                                {
                                    line = context.parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(context.suWhsCode)).FirstOrDefault();
                                    if (line != null)
                                    {
                                        int parentWmsLineNum = (int)line["WMSLineNum"];
                                        line = GetAddLineFromParent(context.conn, context.parent, context.binEnabled, context.suBinAbs, parentWmsLineNum);
                                    }
                                }
                            }
                        }

                        if (line == null)
                        {
                            errorMsg = String.Format(context.translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"), child.GetValue<string>("ItemCode"), context.suWhsCode, context.conn.BinCode(context.suBinAbs));
                            return;
                        }

                        int wmsLineNum = line.GetValue<int>("WMSLineNum");
                        // NumPerMsr defaults to 1 when the line lacks it, which leaves the
                        // quantities unconverted.
                        double NumPerMsrDim1 = line.GetValue<double>("NumPerMsr", 1d);

                        int pickAbs = line.GetValue<int>("PickAbsEntry");

                        int pickLineNum = line.GetValue<int>("PickLineNum");

                        int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                        int baseDocLineNum = line.GetValue<int>("BaseDocLineNum");
                        int baseDocumentType = line.GetValue<int>("BaseDocumentType");
                        string whsCode = line.GetValue<string>("WhsCode");

                        int binAbs = line.GetValue<int>("PKL2BinAbs");
                        string itemCode = line.GetValue<string>("ItemCode");

                        string uoMCode = line.GetValue<string>("UoM");


                        // Sales UoM from the base document is used only when the config flag is
                        // on, the item is not catch weight and the line UoM differs from the
                        // item's inventory UoM.
                        bool useSalesUoMFromBaseDocument = context.salesUomFromBaseDocConfigValue &&
                            !ItemsExtensions.IsCatchWeightItem(context.conn, itemCode) &&
                            !uoMCode.EqualsICIC(ItemsExtensions.GetInventoryUoM(context.conn, itemCode));


                        // Example: SelectedQty 12 with NumPerMsr 6 gives DeltaQuantity 2 and
                        // DeltaQuantityBaseUnit 12; rounding uses the configured quantity
                        // precision with halves away from zero.
                        if (NumPerMsrDim1 != 1)
                            selectedQty = Math.Round((selectedQty / NumPerMsrDim1), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);


                        // A found line is still rejected when its warehouse differs from the SU's,
                        // or when it has a positive bin other than the SU bin; a line with no bin
                        // passes.
                        if (!whsCode.EqualsICIC(context.suWhsCode)
                            || (binAbs > 0 && binAbs != context.suBinAbs))
                        {
                            errorMsg = String.Format(context.translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"), child.GetValue<string>("ItemCode"), context.suWhsCode, context.conn.BinCode(context.suBinAbs));
                            return;
                        }
                        // Registers the pick line in bin-enabled warehouses before the quantity
                        // checks, so it stays registered even when a later check rejects this sub
                        // line.
                        if (context.binEnabledCached.BinEnabled(context.conn, whsCode))
                        {
                            var pickListDT = context.distinctPickListLinesInfo.Where(x => x.PickLineNum == pickLineNum && x.PickAbsEntry == pickAbs).FirstOrDefault();
                            if (pickListDT == null)
                            {
                                var li = new PickLineInfo();
                                li.PickAbsEntry = pickAbs;
                                li.PickLineNum = pickLineNum;
                                context.distinctPickListLinesInfo.Add(li);
                            }
                        }
                        // NewSuParent is optional on the SU line; a missing property and the value
                        // None both mean no new parent SU.
                        var newSUParent = child.Properties.Exists(x => x.Name.EqualsICIC("NewSuParent")) ? child.GetValue<string>("NewSuParent") : string.Empty;
                        var oldSUMaster = suCode;

                        if (newSUParent.EqualsICIC("None"))
                            newSUParent = string.Empty;


                        // BinAbs falls back to the SU bin when the parent line has none; SysNumber
                        // is 0 when the line lacks that property.
                        CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta pickAndPackDelta = new CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta()
                        {
                            PickAndPackEntry = pickAbs,
                            PickAndPackLineNum = pickLineNum,
                            BaseDocLineNum = baseDocLineNum,
                            BaseDocEntry = baseDocEntry,
                            BaseDocumentType = baseDocumentType,
                            DeltaQuantity = selectedQty,
                            DeltaQuantityBaseUnit = selectedQtyBaseUnit,
                            ItemCode = itemCode,
                            Pkl2LinNum = context.pkl2LineNum,
                            MngMethod = manageType,
                            BinAbs = binAbs > 0 ? binAbs : context.suBinAbs,
                            WhsCode = whsCode,
                            UoMCode = uoMCode,
                            NumPerMsr = NumPerMsrDim1,
                            BatchNumber = batchNumber,
                            SerialNumber = serialNumber,
                            SysNumber = line.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")) ? line["SysNumber"] : 0,
                            WMSLineNum = wmsLineNum,
                            MaxQtyForExistingSU = quantity,
                            NewSUMaster = newSUParent,
                            OldSUMaster = oldSUMaster,
                            RootSU = context.rootSU,
                            UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument,
                            PreAllocated = true,
                        };
                        pickAndPackDelta.SUCode = suCode;
                        pickAndPackDelta.SSCC = sscc;

                        // Any ActionAtTransactionEnd other than AddSU, compared
                        // case-insensitively, yields a transfer.
                        if (actionAtTransactionEnd.EqualsICIC("AddSU"))
                            pickAndPackDelta.ActionType = SuActionType.AddSu;
                        else
                            pickAndPackDelta.ActionType = SuActionType.TransferSu;

                        Double qtyOrdered = PickAndPackUnassignedManager.GetOrderedForLine(context.parent, pickAbs, pickLineNum);

                        Double qtyRelQuantityForLine = PickAndPackUnassignedManager.GetRelQuantityForLine(context.parent, pickAbs, pickLineNum);


                        Double qtyRelQuantityForBatchOrSerial = 0;
                        Double qtyRelQuantityForBin = 0;


                        // For batch or serial items the released quantity is taken for this
                        // DistNumber in the SU bin; in a bin-enabled warehouse a matching Item sub
                        // line of the parent line in the SU bin overrides Pkl2LinNum when it
                        // carries one.
                        if (manageType.EqualsICIC("S") || manageType.EqualsICIC("B"))
                        {
                            string batchOrSerial = subSource["DistNumber"];

                            qtyRelQuantityForBatchOrSerial = PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(context.parent, pickAbs, pickLineNum, batchOrSerial, context.suBinAbs);

                            if (context.binEnabledCached.BinEnabled(context.conn, whsCode))
                            {
                                var pickLinesBatchOrSerial = line.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == context.suBinAbs && k.GetValue<string>("LineType").EqualsICIC("Item")).FirstOrDefault();
                                if (pickLinesBatchOrSerial != null && pickLinesBatchOrSerial.Properties.Exists(prp => prp.Name.EqualsICIC("Pkl2LinNum")))
                                    pickAndPackDelta.Pkl2LinNum = pickLinesBatchOrSerial["Pkl2LinNum"];
                            }
                        }
                        // For items with neither batch nor serial, the bin part comes from the SU
                        // bin when bins apply; otherwise it equals the whole line's released
                        // quantity, which cancels it out of quantityToPick.
                        if (manageType.EqualsICIC("N"))
                        {
                            if (context.binEnabledCached.BinEnabled(context.conn, whsCode))
                                qtyRelQuantityForBin = PickAndPackUnassignedManager.GetRelQuantityForLineAndBin(context.parent, pickAbs, pickLineNum, context.suBinAbs);
                        }
                        if (manageType.EqualsICIC("N"))
                        {
                            if (!context.binEnabledCached.BinEnabled(context.conn, whsCode))
                                qtyRelQuantityForBin = qtyRelQuantityForLine;
                        }


                        Double qtyPicked = PickAndPackUnassignedManager.GetPickedQuantityForLine(context.parent, pickAbs, pickLineNum, suCode);

                        Double quantityToPick = qtyOrdered - (qtyPicked + qtyRelQuantityForLine - qtyRelQuantityForBatchOrSerial - qtyRelQuantityForBin);

                        var quantityToPickOriginalUoM = quantityToPick;

                        // Multiplied back by NumPerMsr so it compares with the base-unit delta;
                        // for example 5 with NumPerMsr 6 becomes 30.
                        if (NumPerMsrDim1 != 1)
                            quantityToPickOriginalUoM = Math.Round((quantityToPick * NumPerMsrDim1), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);


                        if (pickAndPackDelta.DeltaQuantityBaseUnit > quantityToPickOriginalUoM)
                        {
                            errorMsg = String.Format(context.translator.Translate("Cannot pick more than {0} for item {1}"), quantityToPickOriginalUoM, itemCode);
                            return;
                        }
                        else
                        {
                            // Second limit: this delta plus all deltas already collected for the
                            // same pick line, against ordered minus picked. Example: ordered 10,
                            // picked 3, NumPerMsr 1, earlier deltas 5 and this one 4 give 9 > 7
                            // and a message; earlier sub lines of the same SU count because
                            // passing deltas are added at once.
                            var sumPartly = pickAndPackDelta.DeltaQuantityBaseUnit + context.pickAndPackDeltaCollection.Where(x => x.PickAndPackEntry == pickAbs && x.PickAndPackLineNum == pickLineNum).Sum(x => x.DeltaQuantityBaseUnit);


                            var sumPartlyOriginalUoM = qtyOrdered - qtyPicked;
                            if (NumPerMsrDim1 != 1)
                                sumPartlyOriginalUoM = Math.Round((sumPartlyOriginalUoM * NumPerMsrDim1), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);


                            if (sumPartly > sumPartlyOriginalUoM)
                            {
                                errorMsg = String.Format(context.translator.Translate("Cannot pick more than {0} for item {1}"), sumPartlyOriginalUoM, itemCode);
                                return;
                            }
                            else
                                context.pickAndPackDeltaCollection.Add(pickAndPackDelta);
                        }

                    });
                });

                return false;
            }
        }
    }
}
