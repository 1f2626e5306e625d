/*
 * Keeps the lines of a pick-list document in step with what has been picked. For one pick list
 * entry and line number, it sums the picked, catch-weight and released quantities from the
 * sublines of the matching document lines and compares them with the ordered quantity. It then
 * adds, removes or converts a placeholder line flagged Unassigned. All state lives in the line
 * list of the first child of the given BusinessItem, which every method filters by PickAbsEntry
 * and PickLineNum and changes in place. AddOrRemoveUnasignedLineForDocument ties the steps
 * together: sums, Completed flags, placeholder change, and last the DisplayQty and DisplayQtyTotal
 * texts, so the texts reflect the final set of lines.
 */
#region CylaLia.WEBAPI.Tools
using System.Linq;
using System;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using Force.DeepCloner;

namespace CylaLia.WebAPI.Tools
{
    /// <summary>
    /// Static helpers only; the class keeps no state of its own and works entirely on the
    /// BusinessItem passed in.
    /// </summary>
    public class PickAndPackUnassignedManager
    {
        /// <summary>
        /// Sums Quantity over the sublines of every matching line, skipping lines flagged
        /// Unassigned and sublines whose LineType is CW_info. When existingSUCode is given, SU
        /// sublines carrying that code are left out, e.g. sublines Item 2, SU "A" 3 and SU "B" 1
        /// give 3 with code "A" and 6 without a code.
        /// </summary>
        public static double GetPickedQuantityForLine(BusinessItem parent, int pickAbsEntry, int pickListLineNum, string existingSUCode = "")
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            double pickedQty = 0;
            foreach (var existingLine in exisitngLines)
            {
                // The flag is read only when the property exists, so lines that never had it count
                // as assigned rather than failing the lookup.
                bool unassigned = ((List<Model.BusinessItem.BusinessProperty>)existingLine.Properties).Exists(p => p.Name.Equals("Unassigned", StringComparison.InvariantCultureIgnoreCase)) ? existingLine.Properties.GetValue<bool>("Unassigned") : false;
                if (unassigned == true) continue;
                // LineType is compared with EqualsICIC and read with an empty default, so sublines
                // lacking a LineType are still summed.
                foreach (var subLine in ((List<SubBusinessItemContainer>)existingLine.SubLines).Where(k => k.GetValue<string>("LineType", string.Empty).EqualsICIC("CW_info") is false).ToList())
                {
                    if (string.IsNullOrEmpty(existingSUCode))
                    {
                        pickedQty += subLine["Quantity"];
                    }
                    else
                    {
                        // The SU test here is an exact, case-sensitive string match, unlike the
                        // CW_info filter above.
                        if (subLine["LineType"].ToString().Equals("SU") && subLine["SUCode"] == existingSUCode) continue;
                        pickedQty += subLine["Quantity"];
                    }
                }
            }
            return pickedQty;
        }
        /// <summary>
        /// Same summing as GetPickedQuantityForLine but over QuantityCatchWeight, and it neither
        /// skips Unassigned lines nor filters out CW_info sublines.
        /// </summary>
        public static double GetPickedQuantityCatchWeightForLine(BusinessItem parent, int pickAbsEntry, int pickListLineNum, string existingSUCode = "")
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            double pickedQty = 0;
            foreach (var existingLine in exisitngLines)
            {
                foreach (var subLine in (List<SubBusinessItemContainer>)existingLine.SubLines)
                {
                    if (string.IsNullOrEmpty(existingSUCode))
                    {
                        pickedQty += subLine["QuantityCatchWeight"];
                    }
                    else
                    {
                        if (subLine["LineType"].ToString().Equals("SU") && subLine["SUCode"] == existingSUCode) continue;
                        pickedQty += subLine["QuantityCatchWeight"];
                    }
                }
            }
            return pickedQty;
        }
        /// <summary>
        /// Sums RelQtty over Item sublines of all matching lines; an empty result gives 0.
        /// </summary>
        public static double GetRelQuantityForLine(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            double pickedQty = 0;
            foreach (var existingLine in exisitngLines)
            {
                foreach (var subLine in (List<SubBusinessItemContainer>)existingLine.SubLines)
                {
                    if (subLine["LineType"] == "Item")
                    {
                        pickedQty += subLine["RelQtty"];
                    }
                }
            }
            return pickedQty;
        }
        /// <summary>
        /// Like GetRelQuantityForLine but limited to one DistNumber; any binAbs of 0 or below,
        /// including the default -1, means every bin counts.
        /// </summary>
        public static double GetRelQuantityForLineAndDistNumber(BusinessItem parent, int pickAbsEntry, int pickListLineNum, string distNumber, int binAbs = -1)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            double pickedQty = 0;
            foreach (var existingLine in exisitngLines)
            {
                foreach (var subLine in (List<SubBusinessItemContainer>)existingLine.SubLines)
                {
                    if (binAbs > 0)
                    {
                        if (subLine["LineType"] == "Item" && subLine["DistNumber"] == distNumber && subLine["BinAbs"] == binAbs)
                        {
                            pickedQty += subLine["RelQtty"];
                        }
                    }
                    else
                    {
                        if (subLine["LineType"] == "Item" && subLine["DistNumber"] == distNumber)
                        {
                            pickedQty += subLine["RelQtty"];
                        }
                    }
                }
            }
            return pickedQty;
        }
        /// <summary>
        /// Sums RelQtty of Item sublines in the given bin, with no check on DistNumber.
        /// </summary>
        public static double GetRelQuantityForLineAndBin(BusinessItem parent, int pickAbsEntry, int pickListLineNum, int binAbs)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            double pickedQty = 0;
            foreach (var existingLine in exisitngLines)
            {
                foreach (var subLine in (List<SubBusinessItemContainer>)existingLine.SubLines)
                {
                    if (subLine["LineType"] == "Item" && subLine["BinAbs"] == binAbs)
                    {
                        pickedQty += subLine["RelQtty"];
                    }
                }
            }
            return pickedQty;
        }
        /// <summary>
        /// Reads Ordered from the first matching line only, so all lines sharing a pick key are
        /// expected to carry the same ordered quantity.
        /// </summary>
        public static double GetOrderedForLine(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var existingLine = ((List<SubBusinessItem>)parent.Childs)[0].Properties.FirstOrDefault(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            // Every caller in this class goes through here first, so a missing pick line stops the
            // whole update with this exception.
            if (existingLine == null) throw new Exception($"Pick list line not found {pickAbsEntry} {pickListLineNum}");
            return existingLine.GetValue<double>("Ordered");
        }
        public static void AddOrRemoveUnasignedLineForDocument(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var existingLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            var existingUnassignedLine = existingLines.FirstOrDefault();
            var orderedQty = GetOrderedForLine(parent, pickAbsEntry, pickListLineNum);
            var relQty = GetRelQuantityForLine(parent, pickAbsEntry, pickListLineNum);
            // The first line decides for the whole pick line: only when it takes the sales UoM
            // from the base document and IsCTCatchWeight is "Y" are catch-weight sums used instead
            // of plain quantities.
            var isUom = existingUnassignedLine != null && existingUnassignedLine.GetValue<bool>("SalesUoMFromBaseDocument", false) && existingUnassignedLine["IsCTCatchWeight"] == "Y";
            double pickedAssigned = !isUom ? GetPickedQuantityForLine(parent, pickAbsEntry, pickListLineNum) : GetPickedQuantityCatchWeightForLine(parent, pickAbsEntry, pickListLineNum);

            // A single line with nothing picked or released is turned into the placeholder itself
            // rather than getting a copy beside it.
            if (existingLines.Count() == 1 && pickedAssigned == 0 && relQty == 0)
            {
                SetCompletedForDocument(parent, pickAbsEntry, pickListLineNum, "0");
                MakeLineUnassigned(existingLines.First());
            }
            else if (pickedAssigned + relQty >= orderedQty)
            {
                // assigned quantity meets ordered quantity then remove added unassigned line
                if(pickedAssigned >= orderedQty)
                {
                    // Completed becomes "1" only when picking alone covers the order; e.g. ordered
                    // 10, picked 6, released 4 reaches this branch but leaves Completed unchanged
                    // here.
                    SetCompletedForDocument(parent, pickAbsEntry, pickListLineNum, "1");
                }
                // Once the order is covered, an empty placeholder is no longer needed; the display
                // step then recomputes Completed per assigned line and may override the value set
                // above.
                RemoveUnassigned(parent, pickAbsEntry, pickListLineNum);
                SetQtyForDocumentWithoutUnassigned(parent, pickAbsEntry, pickListLineNum);
            }
            else
            {
                // assigned quantity is less that ordered quantity then add to unassigned new line with rest
                double unAssignedQty = orderedQty - (pickedAssigned + relQty);
                // Reached when picked plus released falls short, e.g. ordered 10, picked 3,
                // released 2; CreateUnassigned keeps a single placeholder, so repeated calls do
                // not add more.
                SetCompletedForDocument(parent, pickAbsEntry, pickListLineNum, "0");
                CreateUnassigned(parent, pickAbsEntry, pickListLineNum);
                SetQtyForDocumentWithUnassigned(parent, pickAbsEntry, pickListLineNum);
            }
        }

        /// <summary>
        /// Converts an existing line into the placeholder in place, keeping its sublines and
        /// allocations, unlike CreateUnassigned which starts from a cleared copy.
        /// </summary>
        private static void MakeLineUnassigned(SubBusinessItemContainer line)
        {
            // The placeholder's location falls back to the warehouse code.
            line["FirstLocation"] = line["WhsCode"];
            line["Unassigned"] = true;
            line["QtyShowSU"] = string.Empty;
            line["PKL2BinAbs"] = -1;
            line["Quantity"] = 0;
            line["Completed"] = "0";
        }

        /// <summary>
        /// Removes at most one line: the first matching line flagged Unassigned that has no
        /// sublines; a placeholder that has gathered sublines stays.
        /// </summary>
        private static void RemoveUnassigned(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            // Checking that the property exists before GetValue<bool> keeps lines without the flag
            // from being considered.
            var existingUnassignedLine = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum
            && (((List<Model.BusinessItem.BusinessProperty>)l.Properties).Exists(p => p.Name.EqualsICIC("Unassigned"))) && l.GetValue<bool>("Unassigned") && !l.SubLines.Any())
                .FirstOrDefault();
            if (existingUnassignedLine != null)
                ((List<SubBusinessItemContainer>)((List<SubBusinessItem>)parent.Childs)[0].Properties).Remove(existingUnassignedLine);
        }

        /// <summary>
        /// Adds an empty placeholder line for the pick key unless one flagged Unassigned already
        /// exists.
        /// </summary>
        private static void CreateUnassigned(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var existingUnassignedLine = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum
            && ((List<Model.BusinessItem.BusinessProperty>)l.Properties).Exists(p => p.Name.EqualsICIC("Unassigned")) && l.GetValue<bool>("Unassigned")).FirstOrDefault();
            // Only a line whose flag is true counts here; a line with the flag set to false does
            // not stop a new placeholder.
            if (existingUnassignedLine != null) return; // is there a unassigned line already.
            // The template is the first matching line that has no Unassigned property at all, so
            // lines carrying the flag, even as false, are never cloned.
            var existingLine = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum
            && !((List<Model.BusinessItem.BusinessProperty>)l.Properties).Exists(p => p.Name.EqualsICIC("Unassigned")))
                .FirstOrDefault();
            // A deep clone keeps the new line from sharing property or subline objects with the
            // template; clearing BinAllocations and SubLines then makes it contribute nothing to
            // the picked sums.
            var unassignedLine = existingLine.DeepClone();
            unassignedLine.BinAllocations.Clear();
            unassignedLine.SubLines.Clear();
            // Takes the highest WMSLineNum over all lines of the document, not just this pick key,
            // plus one; e.g. numbers 1, 2 and 5 give 6.
            unassignedLine["WMSLineNum"] = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Max(k => k.GetValue<int>("WMSLineNum")) + 1;
            unassignedLine["FirstLocation"] = existingLine["WhsCode"];
            unassignedLine["Unassigned"] = true;
            unassignedLine["Completed"] = "0";
            unassignedLine["QtyShowSU"] = string.Empty;
            unassignedLine["PKL2BinAbs"] = -1;
            unassignedLine["Quantity"] = 0;
            ((List<SubBusinessItemContainer>)((List<SubBusinessItem>)parent.Childs)[0].Properties).Add(unassignedLine);
        }

        /// <summary>
        /// Writes the same Completed text to every matching line, the placeholder included.
        /// </summary>
        private static void SetCompletedForDocument(BusinessItem parent, int pickAbsEntry, int pickListLineNum, string completed)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            foreach (var l in exisitngLines)
            {
                l["Completed"] = completed;
            }
        }
        /// <summary>
        /// Rebuilds display texts while a placeholder exists. The placeholder and every line get
        /// DisplayQtyTotal as picked/ordered, using the rounding precision and number format from
        /// FormattingSapSettings.Manager.
        /// </summary>
        private static void SetQtyForDocumentWithUnassigned(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            // Same first-line rule as in AddOrRemoveUnasignedLineForDocument, evaluated against
            // the current list.
            var isUom = exisitngLines.FirstOrDefault() != null && exisitngLines.FirstOrDefault().GetValue<bool>("SalesUoMFromBaseDocument", false) && exisitngLines.FirstOrDefault()["IsCTCatchWeight"] == "Y";
            var orderedQty = GetOrderedForLine(parent, pickAbsEntry, pickListLineNum);
            var relQty = GetRelQuantityForLine(parent, pickAbsEntry, pickListLineNum);
            double pickedAssigned = !isUom ? GetPickedQuantityForLine(parent, pickAbsEntry, pickListLineNum) : GetPickedQuantityCatchWeightForLine(parent, pickAbsEntry, pickListLineNum);
            foreach (var l in exisitngLines)
            {
                // The placeholder shows the pick line's overall progress, e.g. picked 3.456 of 10
                // with precision 2 gives "3.46/10" in the configured number format.
                if (((List<Model.BusinessItem.BusinessProperty>)l.Properties).Exists(p => p.Name.EqualsICIC("Unassigned")) && l["Unassigned"] == true)
                {
                    l["DisplayQty"] = Math.Round(pickedAssigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) + "/" + Math.Round(orderedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                }
                else
                {
                    double pickedQuantityAssigned = 0;
                    double pickedQuantityUnassigned = 0;
                    // For a normal line, DisplayQty is just its own subline quantity (or catch
                    // weight), counting every subline regardless of LineType.
                    foreach (var subLine in (List<SubBusinessItemContainer>)l.SubLines)
                    {
                        if (subLine["LineType"] == "Item")
                        {
                            pickedQuantityAssigned += subLine["RelQtty"];
                        }
                        if (isUom == false)
                        {
                            pickedQuantityUnassigned += subLine["Quantity"];
                        }
                        else
                        {
                            pickedQuantityUnassigned += subLine["QuantityCatchWeight"];
                        }
                    }
                    l["DisplayQty"] = Math.Round(pickedQuantityUnassigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) ?? "";
                }
                // DisplayQtyTotal uses picked quantity only; released RelQtty is not added, so it
                // can read below the ordered amount even when the order is covered.
                l["DisplayQtyTotal"] = Math.Round(pickedAssigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) + "/" + Math.Round(orderedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
            }
        }


        /// <summary>
        /// Rebuilds display texts after the placeholder has been dropped, and also resets Completed
        /// on each line that is not a placeholder.
        /// </summary>
        private static void SetQtyForDocumentWithoutUnassigned(BusinessItem parent, int pickAbsEntry, int pickListLineNum)
        {
            var exisitngLines = ((List<SubBusinessItem>)parent.Childs)[0].Properties.Where(l => l.GetValue<int>("PickAbsEntry") == pickAbsEntry && l.GetValue<int>("PickLineNum") == pickListLineNum);
            var isUom = exisitngLines.FirstOrDefault() != null && exisitngLines.FirstOrDefault().GetValue<bool>("SalesUoMFromBaseDocument", false) && exisitngLines.FirstOrDefault()["IsCTCatchWeight"] == "Y";
            var orderedQty = GetOrderedForLine(parent, pickAbsEntry, pickListLineNum);
            var relQty = GetRelQuantityForLine(parent, pickAbsEntry, pickListLineNum);
            double pickedAssigned = !isUom ? GetPickedQuantityForLine(parent, pickAbsEntry, pickListLineNum) : GetPickedQuantityCatchWeightForLine(parent, pickAbsEntry, pickListLineNum);
            foreach (var l in exisitngLines)
            {
                // A placeholder can still be here if it has sublines, since RemoveUnassigned only
                // removes empty ones.
                if (((List<Model.BusinessItem.BusinessProperty>)l.Properties).Exists(p => p.Name.EqualsICIC("Unassigned")) && l["Unassigned"] == true)
                {
                    l["DisplayQty"] = Math.Round(pickedAssigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) + "/" + Math.Round(orderedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                }
                else
                {
                    double pickedQuantityAssigned = 0;
                    double pickedQuantityUnassigned = 0;
                    double pickedQuantityOverall = 0;
                    foreach (var subLine in (List<SubBusinessItemContainer>)l.SubLines)
                    {
                        if (subLine["LineType"] == "Item")
                        {
                            pickedQuantityAssigned += subLine["RelQtty"];
                        }
                        if (isUom == false)
                        {
                            pickedQuantityUnassigned += subLine["Quantity"];
                        }
                        else
                        {
                            pickedQuantityUnassigned += subLine["QuantityCatchWeight"];
                        }
                    }
                    // The overall figure adds this line's released RelQtty of Item sublines to its
                    // quantity sum, so DisplayQty reads quantity/overall, e.g. Quantity 4 and
                    // RelQtty 2 give "4/6".
                    pickedQuantityOverall = pickedQuantityAssigned + pickedQuantityUnassigned;
                    l["DisplayQty"] = Math.Round(pickedQuantityUnassigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) + "/" + Math.Round(pickedQuantityOverall, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    // Completed is "1" only when something was picked and nothing is released on
                    // this line, e.g. 4/4 gives "1" while 4/6 or 0/0 gives "0"; this overwrites
                    // the value set in AddOrRemoveUnasignedLineForDocument.
                    if (pickedQuantityUnassigned > 0 && pickedQuantityUnassigned == pickedQuantityOverall) l["Completed"] = "1";
                    else l["Completed"] = "0";
                }
                l["DisplayQtyTotal"] =  Math.Round(pickedAssigned, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) + "/" + Math.Round(orderedQty, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
            }
        }
    }
}

#endregion CylaLia.WEBAPI.Tools
