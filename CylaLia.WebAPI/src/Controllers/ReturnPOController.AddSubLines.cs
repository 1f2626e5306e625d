/*
 * Merges a source sub-line into an item's existing sub-line that has the same DistNumber, raises a
 * matching bin allocation by the same amount, and totals what was added through the ref parameter.
 * Two predicates select rows by item code and SU warehouse, or by SUCode.
 */
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        private void AddSubLines(SubBusinessItemContainer subSource, SubBusinessItemContainer item, dynamic su, double numPerMsr, bool isCatchWeightItem, ref double addedQuantity)
        {
            // Stays -1 when no sub-line matches, so the bin lookup then matches BinAbsEntry
            // against su.binAbs instead of LineId.
            int lineId = -1;

            SubBusinessItemContainer lineToUpdate = item.SubLines.Where(z => z.GetValue<string>("DistNumber").EqualsICIC(subSource.GetValue<string>("DistNumber"))).FirstOrDefault();
            double sourceQruantity = subSource["Quantity"];
            // Example: source Quantity 2 with numPerMsr 12.5 gives 25; catch-weight items add 25,
            // others add 2.
            double quantity = sourceQruantity * numPerMsr;
            // Without a DistNumber match, no sub-line or addedQuantity changes, yet a bin
            // allocation may still grow.
            if (lineToUpdate != null)
            {
                lineToUpdate["Quantity"] += !isCatchWeightItem ? sourceQruantity : quantity;
                lineToUpdate["DisplayQty"] = string.Format("{0}/{1}", lineToUpdate["Quantity"], lineToUpdate["OpenQuantity"]);
                lineId = lineToUpdate["LineId"];

                addedQuantity = addedQuantity + (!isCatchWeightItem ? sourceQruantity : quantity);

                if (isCatchWeightItem)
                {
                    lineToUpdate["QuantityCatchweight"] += 1;
                }
            }
            if (su.binEnabled)
            {
                SubBusinessItemContainer lineBinToUpdate = item.BinAllocations.Where(z => lineId > -1 ? z["LineId"] == lineId : z.GetValue<int>("BinAbsEntry") == su.binAbs).FirstOrDefault();
                if (lineBinToUpdate != null)
                {
                    lineBinToUpdate["Quantity"] += !isCatchWeightItem ? sourceQruantity : quantity;
                }
            }
        }

        private static bool IsItemInSuWarehouse(SubBusinessItemContainer pp, ItemIndex itemIndexData, BusinessItem su) =>
            pp.GetValue<string>("ItemCode").EqualsICIC(itemIndexData.Itemcode) &&
            pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode", null));

        /// <summary>
        /// Compares SUCode ignoring case under the invariant culture.
        /// </summary>
        private static bool HasSUCode(LicensePlate s, string suCode) =>
            ((BusinessItem)s)["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase);
    }
}
