/*
 * Finds license plates by item code or SUCode by putting each plate alone into a scratch
 * BusinessItem, so that IterateActionOverItemsLicencePlates walks only that plate.
 * GetLicensePlatesByItemCode gathers every plate the walk returns for a child property with a
 * matching ItemCode. The list overload of GetMasterLicensePlate tries plates in order and returns
 * the first one for which the single-item overload finds exactly one SUCode match. IsNewSU reads
 * the Save flag of that plate, and RenumerateLines numbers lines in sequence.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static List<LicensePlate> GetLicensePlatesByItemCode(List<LicensePlate> licensePlates, string itemCode)
        {
            var retLicensePlates = new List<LicensePlate>();
            // The same BusinessItem is cleared and refilled for each plate, so each walk sees only
            // the current plate.
            var businessItem = new BusinessItem();

            foreach (var licensePlate in licensePlates)
            {
                businessItem.LicensePlates.Clear();
                businessItem.LicensePlates.Add(licensePlate);

                var platesWithItem = IterateActionOverItemsLicencePlates(businessItem, null, kk => ((BusinessItem)kk).Childs.Any(z => z.Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode))));
                retLicensePlates.AddRange(platesWithItem);
            }

            return retLicensePlates;
        }

        public static LicensePlate GetMasterLicensePlate(BusinessItem header, string SUCode)
        {
            List<LicensePlate> licensePlateList = null;
            licensePlateList = IterateActionOverItemsLicencePlates(header, licensePlateList, stu => stu != null && SUCode == ((BusinessItem)stu)["SUCode"]);
            // Zero or several matches give null; exactly one returns the header's first plate, not
            // the matched entry.
            return licensePlateList.Count == 1 ? header.LicensePlates.FirstOrDefault() : null;
        }

        public static bool IsNewSU(List<LicensePlate> licensePlates, string SUCode)
        {
            LicensePlate masterLicensePlate = GetMasterLicensePlate(licensePlates, SUCode);
            // True only when a Save header exists and its value is true; a missing plate or
            // missing header gives false.
            return masterLicensePlate != null && masterLicensePlate.Header.Exists(k => k.Name.EqualsICIC("Save")) && masterLicensePlate.GetValue<bool>("Save", false);
        }

        public static LicensePlate GetMasterLicensePlate(List<LicensePlate> licensePlates, string SUCode)
        {
            var businessItem = new BusinessItem();

            foreach (var licensePlate in licensePlates)
            {
                businessItem.LicensePlates.Clear();
                businessItem.LicensePlates.Add(licensePlate);

                var masterLicensePlate = GetMasterLicensePlate(businessItem, SUCode);

                if (masterLicensePlate != null)
                {
                    return masterLicensePlate;
                }
            }

            return null;
        }

        public static void RenumerateLines(List<SubBusinessItemContainer> subBisnessItem)
        {
            int loop = 0;
            // Numbering starts at 0 and follows list order, so three containers get LineId 0, 1
            // and 2.
            subBisnessItem.ToList().ForEach(sub => sub["LineId"] = loop++);
        }
    }
}
