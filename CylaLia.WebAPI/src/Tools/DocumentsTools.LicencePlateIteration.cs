using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Collects every license plate under header that passes funcTest, deduplicated by SUCode,
        /// recursing into nested units listed as SU contents. Returns the same list it fills, so a
        /// caller-supplied list is extended in place.
        /// </summary>
        public static List<LicensePlate> IterateActionOverItemsLicencePlates(BusinessItem header, List<LicensePlate> items, Func<LicensePlate, bool> funcTest)
        {
            if (items == null) items = new List<LicensePlate>();
            // SUCode is compared with == here but case-insensitively at line 40, so codes
            // differing only in case count as distinct units.
            if (header is LicensePlate && funcTest((LicensePlate)header) && !items.Any(e => e["SUCode"] == header["SUCode"]))
                items.Add((LicensePlate)header);
            foreach (LicensePlate lp in header.LicensePlates)
            {
                if (lp == null)
                    continue;
                if (funcTest(lp) && !items.Any(e => e["SUCode"] == lp["SUCode"]))
                    items.Add(lp);
                // Only the first child's properties are read as the unit's contents list.
                if (lp.Childs.Any() && lp.Childs[0].Properties.Any())
                    foreach (SubBusinessItemContainer item in  lp.Childs[0].Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && k["ItemType"] == "SU"))
                    {
                        // A nested unit is found only among lp's own LicensePlates, matching its
                        // SUCode to the content's ItemCode.
                        LicensePlate result = lp.LicensePlates.FirstOrDefault(s => s["SUCode"].Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                        if (result != null) IterateActionOverItemsLicencePlates(result, items, funcTest);
                    }
            }
            return items;
        }
    }
}
