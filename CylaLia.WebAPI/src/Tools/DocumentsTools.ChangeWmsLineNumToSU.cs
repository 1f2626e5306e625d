/*
 * Copies each WMSLineNumSU value into WMSLineNum on the entries under a license plate's first
 * child, by wrapping the plate in a new BusinessItem and running the copy through
 * IterateActionOverItemsLicencePlates.
 */
using System.Linq;
using CylaLia.WebAPI.Model;
using CylaLia.Base.Extensions;
using CylaLia.WMS.API.Services;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Tools;
using System.Collections.Immutable;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void ChangeWmsLineNumToSU(LicensePlate su)
        {
            // A throwaway header holds the single plate so the shared iteration helper can be
            // reused for it.
            BusinessItem bi = new BusinessItem();
            bi.LicensePlates.Add(su);

            IterateActionOverItemsLicencePlates(
                header: bi,
                items: (System.Collections.Generic.List<LicensePlate>)null,
                funcTest: (stu) =>
                {
                    var itemLines = stu.Childs[0].Properties
        .ToList();
                    var suCode = stu["SUCode"];

                    itemLines.ForEach(child =>
                    {
                        // Entries without a WMSLineNumSU property keep their existing WMSLineNum
                        // unchanged.
                        if (child.Properties.Exists(g => g.Name.EqualsICIC("WMSLineNumSU")))
                            child["WMSLineNum"] = child["WMSLineNumSU"];
                    });


                    return false;
                }
    ).ToList();
        }
    }
}
