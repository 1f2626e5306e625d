/*
 * Static helpers that walk the item lines of license plates through
 * IterateActionOverItemsLicencePlates, using a callback that returns false for each plate and
 * reading lines from the plate's first child container. A single plate is wrapped in a fresh
 * BusinessItem with a null plate list, while a document item and plate list go through as given.
 * The helpers flip selected quantities, test for a selection, or move plate lines onto WMS line
 * numbers of the parent document.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Turns each SelectedQty into the unselected remainder, on lines and sublines alike; for
        /// example, Quantity 10 and SelectedQty 3 becomes 7, so calling it twice restores the
        /// values.
        /// </summary>
        public static void ReverseSelected(LicensePlate su)
        {
            var item = new BusinessItem();
            item.LicensePlates.Add(su);
            List<LicensePlate> plates = null;

            IterateActionOverItemsLicencePlates(item, plates, stu =>
            {
                var itemLines = stu.Childs[0].Properties.ToList();
                var suCode = stu["SUCode"];
                itemLines.ForEach(child =>
                {
                    if (child.Properties.Exists(m => m.Name.EqualsICIC("SelectedQty")))
                        child["SelectedQty"] = child["Quantity"] - child["SelectedQty"];
                    child.SubLines.ForEach(subl =>
                    {
                        if (subl.Properties.Exists(m => m.Name.EqualsICIC("SelectedQty")))
                            subl["SelectedQty"] = subl["Quantity"] - subl["SelectedQty"];
                    });
                });
                // The result is enumerated with ToList right after this, so that the callback runs
                // for every plate.
                return false;
            }).ToList();
        }
        /// <summary>
        /// Only top-level lines are checked, not sublines; any line without a SelectedQty property
        /// is skipped.
        /// </summary>
        public static bool HasPartialSelected(LicensePlate su)
        {
            var item = new BusinessItem();
            item.LicensePlates.Add(su);
            List<LicensePlate> plates = null;
            bool hasPartial = false;
            IterateActionOverItemsLicencePlates(item, plates, stu =>
            {
                var itemLines = stu.Childs[0].Properties.ToList();
                var suCode = stu["SUCode"];
                itemLines.ForEach(child =>
                {
                    if (child.Properties.Exists(m => m.Name.EqualsICIC("SelectedQty")))
                        if (child["SelectedQty"] != 0)
                            hasPartial = true;
                });
                return false;
            }).ToList();
            return hasPartial;
        }

        public static Dictionary<string, int> ChangeSUWMSLineToDocument(BusinessItem parent, BusinessItem bi, List<LicensePlate> lpls, int preferredWMSLineNum = -1)
        {
            Dictionary<string, int> items = new Dictionary<string, int>();
            IterateActionOverItemsLicencePlates(bi, lpls, stu =>
            {
                var itemLines = stu.Childs[0].Properties.ToList();
                var suCode = stu["SUCode"];
                itemLines.ForEach(child =>
                {
                    SubBusinessItemContainer toCompare = null;
                    // A non-negative preferred line number is tried first, and it still has to
                    // match the child's ItemCode, ignoring case.
                    if (preferredWMSLineNum >= 0)
                        toCompare = parent.Childs[0].Properties.Where(z => z["WMSLineNum"] == preferredWMSLineNum && z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode"))).FirstOrDefault(); ;
                    if (toCompare == null)
                    {
                        // The key is a bool, and false sorts before true, so lines where the child
                        // still fits come first, each group keeping its document order. With
                        // OpenQuantity 10, Quantity 4, QtyInSU 2, child Quantity 6 and NumPerMsr
                        // 1, the result 10-4-2-6 = -2 is below zero, so that line goes last.
                        var list = parent.Childs[0].Properties.Where(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode"))).OrderBy(w => (object)(w["OpenQuantity"] - w["Quantity"] - w.GetValue("QtyInSU", 0.0) -
                        child["Quantity"] / w.GetValue("NumPerMsr", 1.0) < 0));
                        toCompare = list.FirstOrDefault();
                    }
                    if (toCompare != null)
                    {
                        // The plate's own line number is kept in WMSLineNumSU before being
                        // overwritten by the matched document line.
                        child["WMSLineNumSU"] = child["WMSLineNum"];
                        child["WMSLineNum"] = toCompare["WMSLineNum"];
                        // For an item code that repeats, the first matched line wins in the
                        // returned map.
                        if (!items.ContainsKey(child.GetValue<string>("ItemCode")))
                            items.Add(child.GetValue<string>("ItemCode"), (int)child["WMSLineNum"]);
                    }
                });
                return false;
            }).ToList();
            return items;
        }


        /// <summary>
        /// Only lines whose ItemType equals SU are renumbered, and a missing ItemType counts as an
        /// empty string.
        /// </summary>
        public static Dictionary<string, int> ChangeSUWMSLineSubSu(BusinessItem parent, BusinessItem bi, List<LicensePlate> lpls)
        {

            Dictionary<string, int> items = new Dictionary<string, int>();
            int WMSLineNum = 0;

            IterateActionOverItemsLicencePlates(bi, lpls, stu =>
            {
                var suLines = stu.Childs[0].Properties.Where(it => it.GetValue<String>("ItemType", string.Empty).EqualsICIC("SU")).ToList();
                var suCode = stu["SUCode"];
                suLines.ForEach(child =>
                  {
                      // The counter is shared across all plates, so SU lines get -1, -2, -3 in the
                      // order they are visited, with both fields set to the same value.
                      child["WMSLineNumSU"] = --WMSLineNum;
                      child["WMSLineNum"] = WMSLineNum;
                  });
                return false;
            }).ToList();
            return items;
        }
    }
}
