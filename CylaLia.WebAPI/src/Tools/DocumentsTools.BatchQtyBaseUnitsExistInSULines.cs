/*
 * Totals the quantity of one item held in a business item's license plates for one warehouse,
 * optionally narrowed to a single SU code, a bin or a distribution number. A callback passed to
 * IterateActionOverItemsLicencePlates adds each qualifying plate's quantity into a captured
 * running total, which the method returns.
 */
using CylaLia.Core2.DI.Database;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using SAPbobsCOM;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static float BatchQtyBaseUnitsExistInSULines(BusinessItem value, string itemCode, string whsCode, string distNumber, int binAbs = 0, bool verifyInDB = true, string filterSU = "")
        {
            // Works on a filtered copy, so the iterator only sees plates in whsCode, and also with
            // the matching SU code when filterSU is given.
            BusinessItem tempValue = new BusinessItem();
            if (string.IsNullOrEmpty(filterSU))
                tempValue.LicensePlates.AddRange(value.LicensePlates.Where(k => k["WhsCode"] == whsCode));
            else
                tempValue.LicensePlates.AddRange(value.LicensePlates.Where(k => k["SUCode"] == filterSU && k["WhsCode"] == whsCode));

            List<LicensePlate> SULinesWithItem = null;
            float quantityInSus = 0;

            SULinesWithItem = IterateActionOverItemsLicencePlates(tempValue, SULinesWithItem, delegate (LicensePlate stu)
            {
                // With verifyInDB true, only plates whose InDB is false count; with it false,
                // every plate counts.
                dynamic inDBCondition = stu?["InDB"] == false && verifyInDB;

                if (inDBCondition || !verifyInDB)
                {
                    // A positive binAbs sums that bin's allocations and ignores distNumber.
                    if (binAbs > 0)
                    {
                        // Only the plate's first child is read.
                        List<SubBusinessItemContainer> tempList = stu.Childs[0].Properties.Where(it => it["ItemCode"] == itemCode)
                        .SelectMany<SubBusinessItemContainer, SubBusinessItemContainer>(sel => sel.BinAllocations).Where(k => k["BinAbsEntry"] == binAbs).ToList();

                        quantityInSus += tempList.Sum(s => s.GetValue<float>("Quantity"));
                    }
                    else
                    {
                        List<SubBusinessItemContainer> tempList = stu.Childs[0].Properties.Where(it => it["ItemCode"] == itemCode)
                       .SelectMany<SubBusinessItemContainer, SubBusinessItemContainer>(sel => sel.SubLines).ToList();

                        // For example, sublines of 3 and 2 where only the first has distNumber
                        // give 3, and an empty distNumber gives 5.
                        if (!string.IsNullOrEmpty(distNumber))
                            quantityInSus += tempList.Where(k => k["DistNumber"] == distNumber).Sum(s => s.GetValue<float>("Quantity"));
                        else
                            quantityInSus += tempList.Sum(s => s.GetValue<float>("Quantity"));
                    }
                }
                return false;
            });
            // Stays 0 when no plate qualifies.
            return quantityInSus;
        }
    }
}
