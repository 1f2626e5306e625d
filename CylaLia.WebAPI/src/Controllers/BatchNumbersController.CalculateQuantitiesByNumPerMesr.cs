/*
 * Removes the batch entries that lack stock for one document line and item, then rescales each
 * remaining entry's quantities by the line's numPerMsr factor.
 */
namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using CylaLia.Tools.WMSConfiguration;

    public partial class BatchNumbersController : BaseController
    {
        private void CalculateQuantitiesByNumPerMesr(BusinessItem value, string itemCode, List<SimpleBusinessItem> list, double numPerMsr, IEnumerable<string> listFieldsNameToChangeQty)
        {
            int wmsLineNum = value.GetValue<int>("WMSLineNum", 0);

            // Keeps an entry only if some sub-line has this WMSLineNum, a case-insensitive
            // ItemCode match and sub-lines of its own; ToList takes the removals first so the list
            // isn't changed while being enumerated.
            list.Where(c => c.SubLines
                    .Where(prp => prp["WMSLineNum"] == wmsLineNum)
                    .Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.SubLines.Count > 0)
                    .Count() <= 0)
                .ToList()
                .ForEach(sbi => list.Remove(sbi));

            foreach (SimpleBusinessItem item in list)
            {
                // With numPerMsr 4, an OnHandQty of 12 becomes 3. This value stays numeric and
                // rounds halves away from zero.
                item.Header["OnHandQty"] = Math.Round(item.Header["OnHandQty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                foreach (string field in listFieldsNameToChangeQty)
                {
                    // These fields become formatted strings, and Math.Round's default rounds
                    // halves to even.
                    item.Header[field] = (Math.Round(item.Header[field] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision)).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                }
            }
        }
    }
}
