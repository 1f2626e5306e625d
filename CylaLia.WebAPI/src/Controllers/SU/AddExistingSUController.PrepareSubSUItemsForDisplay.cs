/*
 * Builds one flat display list from a tree of license plates. Only lines with a non-zero
 * SelectedQty in nested SUs marked AddOnlyItems are added, and the root SU itself is skipped.
 * Lines with the same item code from the same SU are merged into one row. The method calls itself
 * for each child license plate and passes along the same displayedItemsList, so every level adds
 * to one shared result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : BaseController
    {
        #region private static

        private static void PrepareSubSUItemsForDisplay(LicensePlate parentSU, SubBusinessItem displayedItemsList, string rootSUCode, int recurrencyDeepth)
        {
            // A missing header leaves the value empty, so the SU counts as not AddOnlyItems.
            string ActionAtTransactionEnd = parentSU.Header.Exists(k => k.Name.EqualsICIC("ActionAtTransactionEnd")) ? parentSU["ActionAtTransactionEnd"] : string.Empty;
            if (!string.IsNullOrEmpty(ActionAtTransactionEnd) && ActionAtTransactionEnd.EqualsICIC("AddOnlyItems"))
            {
                string subSUSUCode = parentSU["SUCode"];
                // The root SU's own lines are skipped; only nested SUs contribute rows.
                if (!subSUSUCode.EqualsICIC(rootSUCode))
                {
                    foreach (var line in parentSU.Childs[0].Properties)
                    {
                        line["Completed"] = 0;

                        // Lines with no SelectedQty property get 0, which leaves them out of the
                        // display step below.
                        if (line.Properties.Count(pr => pr.Name.Equals("SelectedQty", StringComparison.InvariantCultureIgnoreCase)) == 0)
                            line["SelectedQty"] = 0f;

                        if (line["SelectedQty"] != 0f)
                        {
                            line["DisplayQty"] = string.Format("{0}/{1}", line["SelectedQty"], line["Quantity"]);
                            SetRowVisualTemplate(line);
                            var currentSubLine = line.SubLines.FirstOrDefault();
                            if (currentSubLine != null)
                            {
                                if (currentSubLine.Properties.Count(pr => pr.Name.Equals("SelectedQty", StringComparison.InvariantCultureIgnoreCase)) == 0)
                                    currentSubLine["SelectedQty"] = 0f;
                                // In the new-row path, the cloned row therefore has its first
                                // subline at LineId 0.
                                currentSubLine["LineId"] = 0;
                                // A row matches only when both ItemCode and the source SU code
                                // match, so the same item from two SUs gives two rows.
                                var itemInSUList = displayedItemsList.Properties.Where(x => ((x["ItemCode"].ToString().Equals(line["ItemCode"], StringComparison.InvariantCultureIgnoreCase) && x["MasterSuCode"].ToString().Equals(subSUSUCode, StringComparison.InvariantCultureIgnoreCase))))
                                    .FirstOrDefault();
                                if (itemInSUList == null)
                                {
                                    line["MasterSuCode"] = subSUSUCode;
                                    // The four-space indent marks the row as coming from a sub-SU.
                                    line["DisplayItemCode"] = string.Format("    {0}", line["ItemCode"]);
                                    line["DisplayItemName"] = string.Format("    {0}", line["ItemName"]);
                                    displayedItemsList.Properties.Add(line.Clone() as SubBusinessItemContainer);
                                }
                                else
                                {
                                    itemInSUList["Quantity"] += line["Quantity"];
                                    // LineId is set before the append, so it equals the subline's
                                    // index after it. For example, with 2 existing sublines it
                                    // gets LineId 2 and lands at index 2.
                                    currentSubLine["LineId"] = itemInSUList.SubLines.Count;
                                    itemInSUList.SubLines.AddRange(line.SubLines.Clone() as SubBusinessItemContainers);
                                    // The merged selection is recalculated from all sublines
                                    // rather than added up step by step.
                                    itemInSUList["SelectedQty"] = itemInSUList.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
                                    itemInSUList["DisplayQty"] = string.Format("{0}/{1}", itemInSUList["SelectedQty"], itemInSUList["Quantity"]);
                                    SetRowVisualTemplate(itemInSUList);
                                }
                            }
                        }
                    }
                }
            }
            recurrencyDeepth++;
            // An SU that is not AddOnlyItems stops descending once depth passes 1. If the first
            // call passes 0, the root always reaches its direct children, but deeper levels are
            // reached only through AddOnlyItems SUs.
            if (!ActionAtTransactionEnd.EqualsICIC("AddOnlyItems") && recurrencyDeepth > 1) return;

            foreach (LicensePlate licensePlate in parentSU.LicensePlates)
                PrepareSubSUItemsForDisplay(licensePlate, displayedItemsList, rootSUCode, recurrencyDeepth);
        }

        #endregion private static

    }
}
