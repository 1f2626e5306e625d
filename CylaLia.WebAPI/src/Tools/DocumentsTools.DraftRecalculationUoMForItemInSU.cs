/*
 * Scales the quantities tied to one base-document line by a unit-of-measure factor, first in a
 * license plate and then in every license plate nested under it. Entries are matched on their
 * BaseDocEntry and BaseDocLineNum values.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            private void RecalculationUoMForItemInSU(LicensePlate su, SubBusinessItemContainer lineBaseDoc, double unitsOfMeasurment)
            {
                // Only the first child container is scanned; a unit without one yields none.
                var childs = su.Childs.Take(1).SelectMany(child => child.Properties).Where(pr =>
                {
                    // Both keys must exist before the indexer is read, so a property set that
                    // lacks either one is skipped rather than compared.
                    if (pr.Properties.Exists(z => z.Name.EqualsICIC("BaseDocEntry"))
                                       && pr.Properties.Exists(z => z.Name.EqualsICIC("BaseDocLineNum"))
                                       && pr["BaseDocEntry"] == lineBaseDoc["BaseDocEntry"]
                                       && pr["BaseDocLineNum"] == lineBaseDoc["BaseDocLineNum"])
                    {
                        return true;
                    }

                    return false;
                });

                foreach (SubBusinessItemContainer item in childs)
                {
                    // Quantities change in place. For example, 3 with a factor of 12 becomes 36, a
                    // factor of 0 zeroes the line, and a second call multiplies again.
                    item.SubLines.ForEach(subLine => subLine["Quantity"] *= unitsOfMeasurment);
                }

                foreach (var littleSu in su.LicensePlates)
                {
                    // Each nested plate repeats the same scan on its own first child, to whatever
                    // depth the nesting goes.
                    RecalculationUoMForItemInSU(littleSu, lineBaseDoc, unitsOfMeasurment);
                }
            }
        }
    }
}
