/*
 * Two helpers walk a business item's license plates one at a time. Each plate is wrapped in a new
 * single-plate business item and passed to IterateActionOverItemsLicencePlates with a callback run
 * for each unit. The first helper looks in each unit for a property set matching an item code and
 * WMS line number, writes the series into it and sets its dimensions. The second reports whether
 * any plate has a unit with a DistNumber subline equal to a given value.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using System.Data;
using CylaLia.Base.Extensions;
using DataTable = System.Data.DataTable;
using CylaLia.WMS.API.Tools;
using WSBusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using WSSubBusinessItem = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItem;
using WSLicensePlate = CylaLia.WebAPI.Model.BusinessItem.LicensePlate;
using WSSubBusinessItemContainer = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer;
using WSBusinessProperty = CylaLia.WebAPI.Model.BusinessItem.BusinessProperty;
using System.Data.OleDb;
using CylaLia.ProcessForce.API.Tools;
using CylaLia.WMS.API;
namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        static private void SynchronizeAllSUItemsDimensions(Document_Lines lines, WMSConnection conn, TransactionWMS transactionWMS, WSBusinessItem to, int wmsLineNum, dynamic itemCode, int series)
        {
            // Each plate is wrapped alone so the iteration only sees that plate.
            to.LicensePlates.ForEach(lpl =>
            {
                WSBusinessItem wsBusinessItem = new WSBusinessItem();
                wsBusinessItem.LicensePlates.Add(lpl);
                List<WSLicensePlate> tempLicensePlates = null;
                tempLicensePlates = IterateActionOverItemsLicencePlates(wsBusinessItem, tempLicensePlates, stu =>
                {
                    // Across all children of the unit, only the first matching property set is
                    // changed. Later sets with the same item code and line number are left as they
                    // are.
                    var subsWithWNum = stu.Childs.SelectMany(x => x.Properties).Where(k => k["ItemCode"] == itemCode && (k["WMSLineNum"] == wmsLineNum)).FirstOrDefault();
                    if (subsWithWNum != null)
                    {
                        subsWithWNum["Series"] = series;
                        SetDimensions(lines, conn, subsWithWNum, transactionWMS);

                    }
                    // The callback returns false for every unit, so the work here is done only
                    // through the changes above.
                    return false;
                });

            });
        }

        public static bool SUHasItemWithDistNumber(CylaLia.WebAPI.Model.BusinessItem.BusinessItem to, string distNumber)
        {

            bool retVal = false;
            to.LicensePlates.ForEach(lpl =>
            {
                WSBusinessItem wsBusinessItem = new WSBusinessItem();
                wsBusinessItem.LicensePlates.Add(lpl);
                List<WSLicensePlate> tempLicensePlates = null;
                tempLicensePlates = IterateActionOverItemsLicencePlates(wsBusinessItem, tempLicensePlates, stu =>
                {
                    // Only the unit's first child is searched. A subline counts when it has a
                    // DistNumber property whose value matches distNumber through EqualsICIC.
                    var subLine = stu.Childs[0].Properties.SelectMany(z => z.SubLines).ToList()
                        .Where(sub => sub.Properties.Exists(g => g.Name.EqualsICIC("DistNumber")) && sub.GetValue<string>("DistNumber").EqualsICIC(distNumber));
                    return subLine != null && subLine.Any();
                });
                // retVal is never reset once set, so the result is true if any plate matches.
                // Every plate is still visited.
                if (tempLicensePlates.Any())
                    retVal = true;


            });
            return retVal;
        }
    }
}
