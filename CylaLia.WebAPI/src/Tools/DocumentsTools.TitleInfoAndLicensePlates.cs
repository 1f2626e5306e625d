/*
 * Builds picking summaries for a document and searches its license-plate tree. SetTitleInfo
 * compares done quantity with open quantity and writes the result to the "TitleInfo" property. The
 * other methods look up plates by SU code, detect empty plates and gather SU codes by item code.
 * Every search goes through IterateActionOverItemsLicencePlates with a callback, often over a
 * scratch BusinessItem holding copied plates.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void SetTitleInfo(BusinessItem value)
        {
            // Only lines of the first child are counted, and only those whose ItemType is "IT" or
            // that have no ItemType property at all.
            var lines = ((List<SubBusinessItem>)value.Childs)[0].Properties.Where(k => {  return (k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && k["ItemType"] == "IT") || !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")); }).ToList();
            double sum = lines.Select(k => k.Properties.GetValue<double>("OpenQuantity")).Sum(q => q);


            double sumQuanity = lines.Select(k => k.Properties.GetValue<double>("Quantity")).Sum(q => q);

            // Sublines with a non-empty FromSUCode are taken out of the done quantity.
            var SumFromSU = lines.SelectMany(k => k.SubLines).Where(w => w.Properties.Exists(pr => pr.Name.EqualsICIC("FromSUCode")) && !string.IsNullOrEmpty(w.GetValue<string>("FromSUCode"))).Sum(e => (double)e.Properties["Quantity"]);
            sumQuanity -= SumFromSU;
            var platesItem = new BusinessItem();

            platesItem.LicensePlates.AddRange(value.LicensePlates);

            List<LicensePlate> array = null;
            // The callback adds the IT-line quantities of each plate to sumQuanity, preferring
            // SelectedQty over Quantity; it always returns false.
            array = IterateActionOverItemsLicencePlates(platesItem, array, (LicensePlate stu) =>
            {
                var previouslines = ((List<SubBusinessItem>)stu.Childs)[0].Properties.Where(k => { return (k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) && k["ItemType"] == "IT"); })?.ToList();

                if (previouslines != null)
                    sumQuanity += previouslines.Select(k => ((double)
                                                            (k.Properties.Exists(w => w.Name.EqualsICIC("SelectedQty")) ? k.Properties["SelectedQty"] : k.Properties["Quantity"]))).Sum(q => q);


                return false;
            });

            // Example: line quantities 5 and 3, one FromSU subline of 2, a plate line with
            // SelectedQty 4, open total 10 gives "10/10".
            value["TitleInfo"] = $"{sumQuanity}/{sum}";
        }

        public static LicensePlate GetLicensePlateBySUCode(BusinessItem header, string SUCode)
        {
            List<LicensePlate> licplates = null;
            licplates = IterateActionOverItemsLicencePlates(header, licplates, (LicensePlate stu) =>
            {
                return (stu != null && stu["SUCode"] == SUCode);
            });
            // Zero matches or several matches with the same SU code both yield null.
            if (licplates.Count == 1)
                return licplates.FirstOrDefault();
            else
                return null;
        }

        public static bool IsEmptySu(BusinessItem item)
        {
            List<LicensePlate> licplates = null;
            var platesItem = new BusinessItem();
            platesItem.LicensePlates.AddRange(item.LicensePlates);
            licplates = IterateActionOverItemsLicencePlates(platesItem, licplates, (LicensePlate stu) =>
            {
                var containsLicPlate = stu.LicensePlates.Count > 0;
                // A nested plate whose first child has no lines at all counts as empty.
                var nullLicPlate = stu.LicensePlates.Any(k => ((List<SubBusinessItem>)k.Childs)[0].Properties.Count == 0);
                var lines = stu.LicensePlates.SelectMany(q => ((List<SubBusinessItem>)q.Childs)[0].Properties).Sum(f => f.Properties.GetValue<double>("Quantity"));

                // Empty also means the plate has nested plates whose line quantities sum to
                // exactly zero.
                return (stu != null && (nullLicPlate || (containsLicPlate && lines == 0)));
            });
            return licplates?.Count > 0;
        }


        public static List<string> GetLicensePlatesCodesByItemCode(List<LicensePlate> licensePlates, string itemCode)
        {
            var SUCodes = new List<string>();
            var platesItem = new BusinessItem();

            foreach (var item in licensePlates)
            {
                // The scratch item holds only the current plate, so each search covers just that
                // plate's tree.
                platesItem.LicensePlates.Clear();
                platesItem.LicensePlates.Add(item);
                List<LicensePlate> licplates = null;
                var allsubsu = IterateActionOverItemsLicencePlates(platesItem, licplates, (LicensePlate kk) =>
                {
                    return kk.Childs.Any(z => z.Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode)));
                })?.ToList();

                // The SU codes of all matching plates are appended without checking for
                // duplicates.
                SUCodes.AddRange(allsubsu.Select(k => k.GetValue<string>("SUCode")).ToList());
            }



            return SUCodes;
        }
    }
}
