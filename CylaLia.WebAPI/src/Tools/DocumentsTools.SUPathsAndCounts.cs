/*
 * Helpers over the license plates of a business item and the plates nested inside them.
 * GetAllSUPaths gives IterateActionOverItemsLicencePlates a callback that records each distinct
 * SUCode. It then has GetPathSU build each code's path by climbing "Parent" header values through
 * FindLicencePlate. The two count methods add up one numeric field over a plate and all its nested
 * plates, skipping rows whose ItemType is SU. The last two methods collect distinct codes and set
 * WMSLineNum on matching item rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.Tools;
using static CylaLia.Base.Tools.BusinessItemTools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        

        public static List<string> GetAllSUPaths(BusinessItem value)
        {
            List<LicensePlate> lpl = null;
            // The iteration runs over a new item that holds only the given item's plates.
            BusinessItem cloned = new BusinessItem();
            cloned.LicensePlates.AddRange(value.LicensePlates);

            List<string> suCodes = new List<string>();
            List<string> suFullPathSUS = new List<string>();
            lpl = IterateActionOverItemsLicencePlates(cloned, lpl, (Func<LicensePlate, bool>)(stu =>
            {
                // Contains keeps each code once, in the order first seen.
                if (!suCodes.Contains(stu["SUCode"])) suCodes.Add(stu["SUCode"]);
                return true;
            }));

            suCodes.ForEach(suCode =>
            {
                // Paths are resolved against the original item, which FindLicencePlate searches by
                // code.
                var res = GetPathSU(value, suCode);
                string fullpath = string.Join("/", res);
                suFullPathSUS.Add(fullpath);
            });
            // Descending order puts a deeper path before its ancestor: "A/B" sorts after "A", so
            // the result is "A/B", "A".
            suFullPathSUS = suFullPathSUS.OrderByDescending(s => s).ToList();

            return suFullPathSUS;
        }
        /// <summary>
        /// The path from the root unit down to the unit itself: each parent found going up is put
        /// in front, then the code itself is appended, e.g. "A", "B", "C" for C inside B inside A.
        /// </summary>
        private static List<string> GetPathSU(BusinessItem value, string suCode)
        {
            string _suCode = suCode;
            bool hasParrentSU = false;
            List<string> suPath = new List<string>();
            do
            {
                var lpl = FindLicencePlate(value, _suCode);
                var parrent = lpl.Header.GetValue<string>("Parent");
                // The climb stops at the first plate whose Parent is null or empty, which is the
                // root.
                hasParrentSU = !string.IsNullOrEmpty(parrent);
                if (hasParrentSU)
                {
                    suPath.Insert(0, parrent);
                    _suCode = parrent;
                }

            }
            while (hasParrentSU);
            // The starting code goes last, after all its ancestors from the root down.
            suPath.Add(suCode);

            return suPath;
        }
        public static double LicencePlateCountSelected(LicensePlate header)
        {
            var qty = 0D;
          
            // Only the first child's rows are read, so each plate needs at least one child.
            foreach (var detail in header.Childs[0].Properties)
            {
                var itemType = detail.GetValue("ItemType", string.Empty);
                if (!(itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Rows without a SelectedQty property add nothing rather than failing. For
                    // example, rows of 2 and 3 plus a nested plate totalling 5 give 10.
                    if (detail.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty"))) qty += detail.GetValue<double>("SelectedQty");
                }
            }
            // Recursion adds the selected totals of nested plates at every depth.
            foreach (var licencePlate in header.LicensePlates)
            {
                qty += LicencePlateCountSelected(licencePlate);
            }
            return qty;
        }
        public static double LicencePlateCountQuantity(LicensePlate header)
        {
            var qty = 0D;
            foreach (var detail in header.Childs[0].Properties)
            {
                var itemType = detail.GetValue("ItemType", string.Empty);
                if (!(itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // This works the same way as the selected count, but it sums the Quantity
                    // field.
                    if (detail.Properties.Exists(k => k.Name.EqualsICIC("Quantity"))) qty += detail.GetValue<double>("Quantity");
                }
            }

            foreach (var licencePlate in header.LicensePlates)
            {
                qty += LicencePlateCountQuantity(licencePlate);
            }
            return qty;
        }


        public static List<string> GetSUsWithAllSubSU(BusinessItem suInBI)
        {
            var suCodes = new List<string>();
            List<LicensePlate> lplates = null;

            lplates = IterateActionOverItemsLicencePlates
                (suInBI, lplates, stu =>
            {
                var suName = (stu)["SUCode"];
                // Codes are kept unique, in the order they are first seen.
                if (!suCodes.Contains(suName)) suCodes.Add(suName);
                return false;
            });
            return suCodes;
        }
        public static void SynchronizeSUExistingItemWithNewAdded(
            BusinessItem to, int wmsLineNum, object itemCode)
        {

            to.LicensePlates.ForEach(lpl =>
            {
                // Each top-level plate is wrapped alone in a new item so that the iteration covers
                // just that plate.
                var cloned = new BusinessItem();
                cloned.LicensePlates.Add(lpl);
                List<LicensePlate> lplates = null;
                lplates = IterateActionOverItemsLicencePlates(cloned, lplates, (stu =>
                {
                    var c = stu.Childs[0].Properties.Where(k => k["ItemCode"] == itemCode).ToList();
                    // WMSLineNum is set only when exactly one row matches. Zero or several matches
                    // leave the rows unchanged.
                    if (c.Count == 1) c.FirstOrDefault().Properties["WMSLineNum"] = wmsLineNum;
                    return false;
                }));

            });

        }
    }
}
