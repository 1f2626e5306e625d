/*
 * Splits the storage units (SU) of a business item into the units that stay and the units that are
 * detached, then saves both. GetDecompose works on a clone and runs three steps in order.
 * UpdateSUContentOverActionsAtTransactionEnd turns each line's SelectedQty into Quantity,
 * SelectedQty2, QuantityFromSU and QuantityDiff. MoveItemsWhenChangedSU then moves selected lines
 * to the unit named in NewSUParent, and GetListToDetach picks units by their SelectedQty2 and
 * action. DoDecompose returns the remaining tree, the detached units and an untouched copy, which
 * SaveSUDecomposed writes through SUManager using the QuantityFromSU or QuantityDiff values from
 * the first step.
 */
using CylaLia.Base.SU;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    /// <summary>
    /// Keeps no decomposition state of its own; every method works on the BusinessItem passed in,
    /// so the shared instance carries only the logger.
    /// </summary>
    public class SUDecompose
    {
        private NLog.Logger _logger = NLog.LogManager.GetLogger("WMS");

        private static SUDecompose _manager { get; set; }
        /// <summary>
        /// Creates one shared instance on first access; GetDecompose calls its steps through it.
        /// </summary>
        public static SUDecompose Manager
        {
            get
            {
                if (_manager == null)
                    _manager = new SUDecompose();
                return _manager;
            }
        }


        /// <summary>
        /// True when any unit returned by the helper has a non-SU line with nonzero Quantity in its
        /// first child container; CloseDetatchedIfEmpty closes the detached units on a false
        /// result.
        /// </summary>
        private Boolean HasSUAnyItemWithQuality(BusinessItem suInBI)
        {

            List<LicensePlate> unitsWithQuantity = null;
            unitsWithQuantity = DocumentsTools.IterateActionOverItemsLicencePlates(suInBI, unitsWithQuantity, (stu) =>
            {
                 return stu.Childs[0].Properties.Any(it => it["ItemType"] != "SU" && it["Quantity"] != 0.0f);
            });
            return unitsWithQuantity.Count > 0;

        }
        public ReturnDecomp GetDecompose(BusinessItem bi)
        {
           
            // Works on a deep clone, so the caller's item keeps its SelectedQty values and its
            // tree even though the steps below rewrite quantities and move units.
            BusinessItem susDecom = bi.DeepClone();
            var manager = Manager;
            List<SubBusinessItemContainer> changedLines = null;
            changedLines = DocumentsTools.IterateActionOverItemsLicencePlates(susDecom, changedLines, (line) =>
            {/// SelectedQty
                return line.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) && line.GetValue<double>("Quantity") != line.GetValue<double>("SelectedQty");
            });

            // Order matters: this step writes SelectedQty2 and removes SelectedQty, and both
            // following calls read SelectedQty2.
            manager.UpdateSUContentOverActionsAtTransactionEnd(susDecom);
            manager.MoveItemsWhenChangedSU(susDecom);
            List<String> lstNamesSUToDetach  = Manager.GetListToDetach(susDecom);

            // With nothing to detach, only susDecomposed is set while susDetached and su stay
            // unset; the save methods read susDetached, so they expect a result built by
            // DoDecompose.
            if (lstNamesSUToDetach.Count > 0)
                return manager.DoDecompose(susDecom, lstNamesSUToDetach);
            else
                return new ReturnDecomp() { susDecomposed = susDecom };
        }
        /// <summary>
        /// Runs a full decomposition on a clone and returns the SUCode of the first remaining
        /// top-level unit, or an empty string when none remains; after a top-level detach this is
        /// the first promoted child.
        /// </summary>
        public string GetFirstDecomposedSUName(BusinessItem bi)
        {
            ReturnDecomp decomposition = GetDecompose(bi);
            if (decomposition == null)
                return String.Empty;
            else if (decomposition.susDecomposed.LicensePlates.Count > 0)
                return decomposition.susDecomposed.LicensePlates[0].Header["SUCode"];
            else
                return String.Empty;
        }
       
        public ReturnDecomp DoDecompose(BusinessItem susDecompl, List<String> listToDetach)
        {
            // Captures the location and CardCode of the first top-level unit, plus its SUCode as
            // SUCodeDetachedFrom, before decomposition changes the tree, so they can be stamped
            // onto units promoted to top level.
            DataCopyTools dataCopy = new DataCopyTools(susDecompl.LicensePlates.FirstOrDefault());
            dataCopy.AddKeyData(new List<string>() { "WhsCode", "BinCode", "BinAbs", "CardCode" });
            dataCopy.AddCustomData("SUCodeDetachedFrom", susDecompl.LicensePlates.FirstOrDefault()["SUCode"]);

            // detached keeps the state before detaching; removing every code left in the decomposed item
            // from it leaves just the detached units.
            BusinessItem detached = susDecompl.DeepClone();
            // su keeps the whole tree as it was before decomposition and is returned unchanged.
            var su = susDecompl.DeepClone();


            DecomposeSU(susDecompl, listToDetach);
            // Data is copied only when the first remaining top-level code differs from the
            // original top code, meaning the top unit itself was detached and its children
            // promoted. Example: top A with children B and C; detaching A leaves B and C at top
            // level, and both then get A's WhsCode, BinCode, BinAbs, CardCode and
            // SUCodeDetachedFrom A.
            if (susDecompl.LicensePlates.Count > 0 && !((string)dataCopy.GetData("SUCodeDetachedFrom")).EqualsICIC(susDecompl.LicensePlates.FirstOrDefault().GetValue<string>("SUCode")))
                susDecompl.LicensePlates.ForEach(k => { dataCopy.CopyDataTo(k); });
            DecomposeSU(detached, GetAllSUCodes(susDecompl));
            return new ReturnDecomp() { susDecomposed = susDecompl, susDetached = detached, su = su };
        }

        /// <summary>
        /// Saves first, then closes the detached units when none of them still holds a non-SU line
        /// with nonzero quantity; irLines collects the lines each SaveSU call returns.
        /// </summary>
        public void SaveSUDecomposedAndCloseWhenEmpty(SUManager suManager, List<SimpleBusinessItem> irLines, string headSUCodeName, ReturnDecomp returnDecomp)
        {
            SaveSUDecomposed(suManager, irLines, headSUCodeName, returnDecomp.susDecomposed, returnDecomp.susDetached);
            CloseDetatchedIfEmpty(suManager, returnDecomp.susDetached);
        }
        private List<string> GetAllSUCodes(BusinessItem su)
        {
            List<LicensePlate> licensePlates = null;
            // A predicate that always returns true makes the helper return every unit it visits,
            // and their SUCode values are listed.
            return DocumentsTools.IterateActionOverItemsLicencePlates(su, licensePlates, (unit) => { return true; }).Select(sel => (string)sel["SUCode"]).ToList();
        }
        public void CloseDetatchedIfEmpty(SUManager suManager, BusinessItem susDetatched)
        {
            if (!HasSUAnyItemWithQuality(susDetatched))
            {
                susDetatched.LicensePlates.ForEach(lpl =>
                {
                    // CloseSU is called only for the top-level units of the detached item, with
                    // true as its second argument.
                    suManager.CloseSU(lpl, true);
                });
            }
        }
        public void SaveSUDecomposed(SUManager suManager, List<SimpleBusinessItem> irLines, string headSUCodeName, BusinessItem suInBI, BusinessItem susDetatched)
        {
            List<LicensePlate> licensePlates = null;
            // Remaining units are saved as they are; UpdateSUContentOverActionsAtTransactionEnd
            // has already set their quantities to the selected amounts.
            if (suInBI.LicensePlates.Count > 0)
                suInBI.LicensePlates.ForEach(lpl =>
                {
                   
                    irLines.AddRange(suManager.SaveSU(lpl));
                });

            susDetatched.LicensePlates.ForEach(lpl =>
            {
                // The destination of each detached unit is set to its current warehouse and bin,
                // so the To values match where it already is.
                lpl["ToWhsCode"] = lpl["WhsCode"];
                lpl["ToBinCode"] = lpl["BinCode"];
                lpl["ToBinAbs"] = lpl["BinAbs"];

                // The predicate always returns false, so the traversal is used only for its effect
                // on each unit's lines, and its returned list is discarded.
                DocumentsTools.IterateActionOverItemsLicencePlates(lpl, licensePlates, (stu) =>
                {

                   
                        // Detached units get back the amount the line had before selection
                        // (QuantityFromSU), except units whose action is AddOnlyItems, which get
                        // the unselected rest (QuantityDiff).
                        var propName = stu["ActionAtTransactionEnd"] != "AddOnlyItems" ? "QuantityFromSU" : "QuantityDiff";

                        stu.Childs[0].Properties.ForEach(line =>
                        {
                            if (line.Properties.Exists(k => k.Name.EqualsICIC(propName)))
                            {
                                var numPerMsr = line.GetValue<double>("NumPerMsr", 1);
                                var hasSub = line.SubLines.Count > 0;
                                // Example: QuantityDiff 2 with NumPerMsr 12 gives Quantity 24;
                                // lines without NumPerMsr use 1. Sublines are scaled by the parent
                                // line's factor, not by their own.
                                line.Properties["Quantity"] = line.Properties[propName] * numPerMsr;
                                if (hasSub)
                                    line.SubLines.ForEach(k =>
                                    {
                                        k.Properties["Quantity"] = k.Properties[propName] * numPerMsr;
                                    });
                                // The helper property is removed from the line and its sublines
                                // after use, so it is not saved with the unit.
                                line.Properties.Remove(line.Properties.Where(w => w.Name.EqualsICIC(propName)).FirstOrDefault());
                                if (hasSub)
                                {
                                    line.SubLines.ForEach(k =>
                                    {
                                        k.Properties.RemoveAll(w => w.Name.EqualsICIC(propName));
                                    });
                                }
                            }


                        });
                    

                    return false;
                });

                // Saved after the quantity rewrite, so SaveSU receives the restored amounts.
                irLines.AddRange(suManager.SaveSU(lpl));
            });
        }
        /// <summary>
        /// Detaches each listed unit from the tree in suInBI in list order and returns the detached
        /// units; codes that are not found are skipped, and an empty list returns at once.
        /// </summary>
        public List<LicensePlate> DecomposeSU(BusinessItem suInBI, List<String> lstNamesSUToDetach)
        {
            var detatchedSus = new List<LicensePlate>();

            if (lstNamesSUToDetach.Count == 0) return detatchedSus;

            lstNamesSUToDetach.ForEach(suCodeToDetach =>
            {
                var lplToDetach = DocumentsTools.GetLicensePlateBySUCode(suInBI, suCodeToDetach);
                if (lplToDetach != null)
                {
                    if (!string.IsNullOrEmpty(lplToDetach["Parent"]))
                    {

                        // Nested unit: it is removed from its parent's LicensePlates, and its own
                        // child units are cloned and re-parented to that parent, so only one level
                        // is lifted out.
                        LicensePlate parentSU = DocumentsTools.GetLicensePlateBySUCode(suInBI, lplToDetach["Parent"]);
                        var suToDetach = parentSU.LicensePlates.Where(k => k["SUCode"] == lplToDetach["SUCode"]).FirstOrDefault();
                        detatchedSus.Add(suToDetach);
                        parentSU.LicensePlates.Remove(suToDetach);


                        var children = lplToDetach.LicensePlates.DeepClone();
                        children.ForEach(k => k["Parent"] = parentSU["SUCode"]);
                        parentSU.LicensePlates.AddRange(children);



                        // move su content up

                        parentSU.Childs[0].Properties.Remove(parentSU.Childs[0].Properties.Where(k => k["ItemType"] == "SU" && k["ItemCode"] == suToDetach["SUCode"]).FirstOrDefault());
                        // The parent's SU line for the detached unit is removed above, and the
                        // detached unit's own SU lines are appended to the parent's first
                        // container, matching the re-parented children.
                        var suContent = suToDetach.Childs[0].Properties.Where(k => k["ItemType"] == "SU").ToList();
                        if (suContent != null)
                            parentSU.Childs[0].Properties.AddRange(suContent);

                    }
                    else
                    {
                        // Top-level unit: its children become top-level units with an empty Parent
                        // and the first top-level unit is removed, so this branch relies on the
                        // detached unit sitting at index 0.
                        detatchedSus.Add(lplToDetach);

                        //copy children to parent
                        var children = detatchedSus.LastOrDefault().LicensePlates;
                        children.ForEach(k => k["Parent"] = string.Empty);
                        suInBI.LicensePlates.RemoveAt(0);
                        suInBI.LicensePlates.AddRange(children);
                    }
                }
            });
            return detatchedSus;
        }

        /// <summary>
        /// Collects InDB units to detach: units whose action is AddOnlyItems or empty, and AddSU
        /// units that have item lines, all with SelectedQty2 0. Example: for AddSU, lines with
        /// SelectedQty2 0 and 3 keep the unit, lines with 0 and 0 detach it, and no item lines keep
        /// it.
        /// </summary>
        public List<string> GetListToDetach(BusinessItem suInBI)
        {
            List<LicensePlate> unitsToDetach = null;
            unitsToDetach = DocumentsTools.IterateActionOverItemsLicencePlates(suInBI, unitsToDetach, (stu) =>
            {
                if (!(stu is not null && stu["InDB"] == true))
                    return false;
                var itemLines = stu.Childs[0].Properties.Where(it => it["ItemType"] != "SU").ToList();
                if (itemLines is null)
                    return false;
                var actAtTr = stu.GetValue<string>("ActionAtTransactionEnd");
                // ActionAtTransactionEnd takes precedence; UserSetAction is read only when it is
                // empty and the header has that field.
                if (string.IsNullOrEmpty(actAtTr) && stu.Header.Exists(k => k.Name.EqualsICIC("UserSetAction")))
                    actAtTr = stu.GetValue<string>("UserSetAction");
                var areEqualsAdd = actAtTr.EqualsICIC("AddSU");
                var areEqualsOnlyItems = actAtTr.EqualsICIC("AddOnlyItems");
                var addSUNothingSelected = areEqualsAdd && itemLines.Count > 0 && itemLines.All(k => k.GetValue<double>("SelectedQty2") == 0);
                var onlyItemsOrNoAction = (areEqualsOnlyItems || string.IsNullOrEmpty(actAtTr));
                return  addSUNothingSelected || onlyItemsOrNoAction;
            });
            var toBeDetached = unitsToDetach.Select(k => (string)k["SUCode"]).ToList();
            // Reversed, so the units the helper returned last are detached first by DecomposeSU.
            toBeDetached.Reverse();
            return toBeDetached;
        }
        /// <summary>
        /// Moves selected lines marked with NewSUParent into the named unit, or into the first
        /// top-level unit when the mark is None, and leaves a zeroed line behind in the source
        /// unit.
        /// </summary>
        public void MoveItemsWhenChangedSU(BusinessItem suInBI)
        {
            if (suInBI.LicensePlates.Count == 0)
                return;
            string masterSUCode = suInBI.LicensePlates[0]["SUCode"];
            List<LicensePlate> unitsWithMovedLines = null;
            // A unit qualifies only through a line whose NewSUParent is set and not None; once it
            // qualifies, its lines marked None with SelectedQty2 above 0 are moved too, to the
            // master unit.
            unitsWithMovedLines = DocumentsTools.IterateActionOverItemsLicencePlates(suInBI, unitsWithMovedLines, (stu) =>
            {
                if (!(stu is not null &&
                    stu["InDB"] == true)) return false;
                var movedLineCount = stu.Childs[0].Properties
                        .Where(it => it["ItemType"] != "SU" && it.Properties.Exists(pr => pr.Name.EqualsICIC("NewSUParent")) && !string.IsNullOrEmpty(it.Properties["NewSUParent"]) && !it.Properties.GetValue<string>("NewSUParent").EqualsICIC("None"))
                        .Count();
                return movedLineCount > 0;
            });
            if (unitsWithMovedLines.Count == 0) return;
            List<SubBusinessItemContainer> itemsToClone = new List<SubBusinessItemContainer>();
            unitsWithMovedLines.ForEach(item =>
            {
                var toDetachItemlines = item.Childs[0].Properties
                    .Where(it => it["ItemType"] != "SU" && it.Properties.Exists(pr => pr.Name.EqualsICIC("NewSUParent")) && !string.IsNullOrEmpty(it.Properties["NewSUParent"]) && it.GetValue<double>("SelectedQty2") > 0)
                    .ToList();

                int i = toDetachItemlines.Count();
                // Each line is cloned before its quantities, sublines and bin allocations are
                // zeroed; the source line stays in place with Quantity 0 and an empty NewSUParent.
                for (int k = i - 1; k >= 0; k--)
                {
                    itemsToClone.Add((SubBusinessItemContainer)toDetachItemlines[k].Clone());
                    //clear
                    toDetachItemlines[k]["Quantity"] = 0;
                    toDetachItemlines[k]["QuantityBaseUnits"] = 0;
                    toDetachItemlines[k]["NewSUParent"] = string.Empty;
                    toDetachItemlines[k].SubLines.ForEach(sub =>
                    {
                        sub["Quantity"] = 0f;
                        sub["QuantityBaseUnits"] = 0f;
                        sub["QuantityFromSU"] = 0f;
                        sub["SelectedQtyDiff"] = 0f;
                        sub["SelectedQty2"] = 0f;
                    });
                    toDetachItemlines[k].BinAllocations.ForEach(alloc =>
                    {
                        alloc["Quantity"] = 0;
                    });
                }

            });
            // Maps each clone to its target code, with None meaning the master unit; the filter
            // below repeats the same rule.
            var targetSUCodes = itemsToClone.Select(z => !z.GetValue<string>("NewSUParent").EqualsICIC("None") ? z.GetValue<string>("NewSUParent") : masterSUCode).ToList();
            List<LicensePlate> licensePlates = null;
            licensePlates = DocumentsTools.IterateActionOverItemsLicencePlates(suInBI, licensePlates, (stu) =>
            {

                // Only InDB units whose SUCode is a target receive lines; the predicate returns
                // false, so the traversal is used only for its effects.
                if (stu is not null &&
                    stu["InDB"] == true && targetSUCodes.Contains((string)stu["SUCode"]))
                {

                    List<SubBusinessItemContainer> suContainers = itemsToClone.Where(z => (!z.GetValue<string>("NewSUParent").EqualsICIC("None") ? z.GetValue<string>("NewSUParent") : masterSUCode) == stu["SUCode"])
                    .ToList();
                    suContainers.ForEach(movedLine =>
                    {
                        // The target line is matched by ItemCode and UoM, falling back to ItemCode
                        // alone.
                        var newSelf = stu.Childs[0].Properties.Where(k => k["ItemCode"] == movedLine["ItemCode"] && k["UoM"] == movedLine["UoM"]).FirstOrDefault();
                        if (newSelf == null)
                            newSelf = stu.Childs[0].Properties.Where(k => k["ItemCode"] == movedLine["ItemCode"]).FirstOrDefault();
                        // Lines with a match and a ManageType other than S are merged by adding
                        // quantities: for N the first sublines are summed, and for other types
                        // sublines and bin allocations are appended and renumbered. Example:
                        // target Quantity 5 plus moved 3 gives 8.
                        if (!movedLine.GetValue<string>("ManageType").EqualsICIC("S") && newSelf != null)
                        {/// N or None
                            newSelf["Quantity"] += movedLine["Quantity"];
                            newSelf["QuantityBaseUnits"] += movedLine["QuantityBaseUnits"];
                            if (movedLine.GetValue<string>("ManageType").EqualsICIC("N"))
                            {
                                var movedSubLine = movedLine.SubLines.FirstOrDefault();
                                var targetSubLine = newSelf.SubLines.FirstOrDefault();
                                if (movedSubLine != null && targetSubLine != null)
                                {
                                    targetSubLine["QuantityBaseUnits"] += movedSubLine["QuantityBaseUnits"];
                                    targetSubLine["SelectedQty2"] += movedSubLine["SelectedQty2"];
                                    targetSubLine["Quantity"] += movedSubLine["Quantity"];
                                }
                                else
                                    newSelf.SubLines.AddRange(movedLine.SubLines);
                            }
                            else
                            {
                                newSelf.SubLines.AddRange(movedLine.SubLines);
                                newSelf.BinAllocations.AddRange(movedLine.BinAllocations);
                                DocumentsTools.RenumerateLines(newSelf.SubLines);
                                DocumentsTools.RenumerateLines(newSelf.BinAllocations);
                            }
                        }
                        else
                        {
                            // Lines with ManageType S, and lines with no match, are inserted as a
                            // new first line marked MovedFromSU, and all lines are then
                            // renumbered.
                            movedLine["MovedFromSU"] = true;
                            stu.Childs[0].Properties.Insert(0, movedLine);
                            DocumentsTools.RenumerateLines(stu.Childs[0].Properties);
                        }
                    });
                }
                return false;
            });


        }

        /// <summary>
        /// In every unit, rewrites each line that has SelectedQty so that Quantity holds the
        /// selection, keeps the former amount and the rest for SaveSUDecomposed, then drops
        /// SelectedQty.
        /// </summary>
        public void UpdateSUContentOverActionsAtTransactionEnd(BusinessItem bi)
        {
            List<LicensePlate> licensePlates = null;
            var releaseToStockLoc = bi.LicensePlates[0].Header.Exists(k => k.Name.EqualsICIC("ActionAtTransactionEnd"))
                && bi.LicensePlates[0].Header.GetValue<string>("ActionAtTransactionEnd").EqualsICIC("AddOnlyItems");
            releaseToStockLoc = false;
            licensePlates = DocumentsTools.IterateActionOverItemsLicencePlates(bi, licensePlates, (stu) =>
            {
                var itemLines = stu.Childs[0].Properties.Where(w => !w.GetValue<string>("ItemType").EqualsICIC("SU")).ToList();
                itemLines.ForEach(line =>
                {
                    if (line.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                    {
                        var hasSub = line.SubLines.Count > 0;
                        if (!releaseToStockLoc)
                        {
                            // update content SU, to selected values
                            line.Properties["QuantityFromSU"] = line.Properties["Quantity"];
                            // Example: Quantity 10 and SelectedQty 4 give QuantityFromSU 10 and
                            // QuantityDiff 6 here, then Quantity 4 and SelectedQty2 4 below.
                            line.Properties["QuantityDiff"] = line.Properties["Quantity"] - line.GetValue<double>("SelectedQty");

                            line.Properties["Quantity"] = line.Properties["SelectedQty"];
                            line.Properties["SelectedQty2"] = line.Properties["SelectedQty"];

                            if (hasSub)
                            {
                                line.SubLines.ForEach(sub =>
                                {
                                    sub.Properties["QuantityFromSU"] = sub.Properties["Quantity"];
                                    // Sublines get QuantityFromSU and QuantityDiff, but their
                                    // Quantity and SelectedQty2 change only when the subline has
                                    // its own SelectedQty.
                                    sub.Properties["QuantityDiff"] = sub.Properties["Quantity"] - sub.GetValue<double>("SelectedQty");

                                    if (sub.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                                    {
                                        sub.Properties["Quantity"] = sub.Properties["SelectedQty"];
                                        sub.Properties["SelectedQty2"] = sub.Properties["SelectedQty"];
                                    }

                                });
                            }
                        }
                        else
                        {
                            line.Properties["QuantityFromSU"] = line.Properties["Quantity"];
                            line.Properties["QuantityDiff"] = line.Properties["Quantity"] - line.GetValue<double>("SelectedQty");

                            line.Properties["Quantity"] = line.Properties["Quantity"] - line.GetValue<double>("SelectedQty");
                            line.Properties["SelectedQty2"] = line.Properties["SelectedQty"];
                            if (hasSub)
                            {
                                line.SubLines.ForEach(sub =>
                                {
                                    sub.Properties["QuantityFromSU"] = sub.Properties["Quantity"];
                                    sub.Properties["QuantityDiff"] = sub.Properties["Quantity"] - sub.GetValue<double>("SelectedQty");

                                    sub.Properties["Quantity"] = sub.Properties["Quantity"] - sub.GetValue<double>("SelectedQty");
                                    if (sub.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                                        sub.Properties["SelectedQty2"] = sub.Properties["SelectedQty"];

                                });
                            }
                        }

                        /// needs to be removed
                        line.Properties.Remove(line.Properties.Where(w => w.Name.EqualsICIC("SelectedQty")).FirstOrDefault());
                        // SelectedQty is removed from sublines too, so the selection is then held
                        // only in SelectedQty2, which GetListToDetach and MoveItemsWhenChangedSU
                        // read.
                        if (hasSub)
                            line.SubLines.ForEach(subl =>
                            {
                                subl.Properties.Remove(subl.Properties.Where(w => w.Name.EqualsICIC("SelectedQty")).FirstOrDefault());
                            });
                    }
                });
                // Returning true makes the helper return every unit; the list is not used
                // afterwards.
                return true;
            });
        }
    }
}
