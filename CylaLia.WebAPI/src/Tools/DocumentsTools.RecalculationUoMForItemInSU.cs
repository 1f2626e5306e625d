/*
 * Converts quantities in a license plate's item lines into base units by multiplying them by each
 * item's NumPerMsr factor, then repeats this for every nested license plate.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public void RecalculationUoMForItemInSU(LicensePlate su, bool addAllowNoBase = false)
        {
            // Only the first child's item properties are read, so an empty Childs list yields
            // none here.
            var itemPropertiesInUoMFalse =
                              su.Childs.Take(1).SelectMany(child => child.Properties).Where(pr =>
                              {
                                  var numPerMsr = pr.Properties.GetValue<double>("NumPerMsr");
                                  // Factors of 1 and 0 are skipped, because 1 changes nothing and
                                  // 0 would wipe the quantities out.
                                  return numPerMsr != 1 && numPerMsr != 0;
                              });

            foreach (var itemBin in itemPropertiesInUoMFalse)
            {
                var unitsOfMeasurment = itemBin.Properties.GetValue<double>("NumPerMsr");

                itemBin.SubLines.ForEach(subLine =>
                {
                    // For example, NumPerMsr 12 turns a Quantity of 3 into 36.
                    subLine["Quantity"] *= unitsOfMeasurment;
                    // SelectedQty is scaled only on sublines that carry that property.
                    if (subLine.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                        subLine["SelectedQty"] *= unitsOfMeasurment;
                });
            }
            // Each nested plate converts its own first child's lines in the same way.
            foreach (var subSU in su.LicensePlates)
                RecalculationUoMForItemInSU(subSU);
        }
    }
}
