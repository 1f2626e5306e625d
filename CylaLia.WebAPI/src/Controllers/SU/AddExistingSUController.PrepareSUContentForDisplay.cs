/*
 * Builds the display model for an existing SU: the license plate's header fields are copied onto
 * the target item, and the content rows in the target's first child are rebuilt. Each source row
 * gets quantity text and a list template. Rows with sublines that share an item code are merged
 * into one row. Rows without sublines are styled from the matching nested license plate's user-set
 * action. Once all rows are built, the master SU code is passed on to PrepareSubSUItemsForDisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : Base.BaseController
    {
        public static void PrepareSUContentForDisplay(BusinessItem value, LicensePlate su)
        {
            var subItem = value.Childs[0];
            // Clearing first rebuilds the rows from scratch on each call, so rows from an earlier
            // call are not merged into again.
            subItem.Properties.Clear();

            value["SUCode"] = su["SUCode"];
            value["SSCC"] = su["SSCC"];
			value["Parent"] = su["Parent"];

            // An SU without a parent is the master. Delete is enabled only in edit mode; outside
            // edit mode DisableDelete keeps its prior value. A child SU always has delete
            // disabled.
            if (string.IsNullOrEmpty(su["Parent"]))
            {
				value["IsMasterSU"] = true;

                if (value["EditMode"]==true) value["DisableDelete"] = false;
            }
            else
            {
                value["IsMasterSU"] = false;
                value["DisableDelete"] = true;
            }

            value["WhsCode"] = su["WhsCode"];
            value["BinCode"] = su["BinCode"];
            value["BinAbs"] = su["BinAbs"];

            foreach (var item in su.Childs[0].Properties)
            {
                item["Completed"] = 0;
                item["DisplayItemCode"] = item["ItemCode"];
                item["DisplayItemName"] = item["ItemName"];
                // SelectedQty defaults to 0 only when it is missing, so an earlier selection
                // survives. DisplayQty then reads, for example, "0/5".
                if (item.Properties.Count(pr => pr.Name.Equals("SelectedQty", StringComparison.InvariantCultureIgnoreCase)) == 0) item["SelectedQty"] = 0f;
                item["DisplayQty"] = $"{item["SelectedQty"]}/{item["Quantity"]}";
                SetRowVisualTemplate(item);
                var firstSubLine = item.SubLines.FirstOrDefault();
                if (firstSubLine != null)
                {
                    if (firstSubLine.Properties.Count(pr => pr.Name.Equals("SelectedQty", StringComparison.InvariantCultureIgnoreCase)) == 0) firstSubLine["SelectedQty"] = 0f;

                    firstSubLine["LineId"] = 0;

                    // Looks for a row already added in this pass with the same item code, compared
                    // case-insensitively.
                    var tmpSu = subItem.Properties
                        .Where(x => x["ItemCode"].ToString().Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault();
                    if (tmpSu == null) { }
                    else
                    {
                        // Sublines of the existing row that have no selection yet count as fully
                        // selected.
                        tmpSu
                            .SubLines
                            .Where(z => !z.Properties.Exists(g => g.Name.EqualsICIC("SelectedQty")))
                            .ToList()
                            .ForEach(k => k["SelectedQty"] = k["Quantity"]);
                    }

                    if (tmpSu == null)
                    {
                        item["MasterSuCode"] = value["SUCode"];
                        subItem.Properties.Add(item.Clone() as SubBusinessItemContainer);
                    }
                    else
                    {
                        tmpSu["Quantity"] += item["Quantity"];

                        // The LineId is set before the sublines are cloned, so the copies carry
                        // it. It continues the existing numbering: with 2 existing sublines it
                        // becomes 2.
                        firstSubLine["LineId"] = tmpSu.SubLines.Count;

                        tmpSu.SubLines.AddRange(item.SubLines.Clone() as SubBusinessItemContainers);
                        // Quantities are added, for example 3 plus 5 gives 8. SelectedQty is
                        // recomputed over all sublines, old and new.
                        tmpSu["SelectedQty"] = tmpSu.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
                        tmpSu["DisplayQty"] = $"{tmpSu["SelectedQty"]}/{tmpSu["Quantity"]}";
                        SetRowVisualTemplate(tmpSu);
                    }
                }
                else
                {
                    item["MasterSuCode"] = value["SUCode"];

                    // A row without sublines is treated as a nested SU and is matched on SUCode
                    // against its ItemCode.
                    var tmpSu = su
                        .LicensePlates
                        .Where(x => x["SUCode"].ToString().Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault();

                    if (tmpSu != null)
                    {
                        string userSetAction = tmpSu.Header.GetValue<string>("UserSetAction");
                        SetRowVisualTemplateForSU(item, userSetAction);
                    }

                    subItem.Properties.Add(item.Clone() as SubBusinessItemContainer);
                }
            }

            string additionalSUCode = value["SUCode"];
            PrepareSubSUItemsForDisplay(su, subItem, additionalSUCode, 0);
        }

        /// <summary>
        /// With SelectedQty over Quantity, 0/5 stays standard, 3/5 is blue and 5/5 is green.
        /// </summary>
        private static void SetRowVisualTemplate(SubBusinessItemContainer item)
        {
            item["CTListTemplate"] = "standard";
            if ((double)item["SelectedQty"] > 0)
                if ((double)item["SelectedQty"] == (double)item["Quantity"])
                    item["CTListTemplate"] = "HighlightedGreen";
                else
                    item["CTListTemplate"] = "HighlightedBlue";
        }

        /// <summary>
        /// Any other action leaves DisplayQty and the template as they were set earlier.
        /// </summary>
        private static void SetRowVisualTemplateForSU(SubBusinessItemContainer item, string userSetAction)
        {
            if (string.IsNullOrEmpty(userSetAction))
            {
                item["DisplayQty"] = "0";
                item["CTListTemplate"] = "standard";
                return;
            }
            if (userSetAction.Equals("AddOnlyItems", StringComparison.InvariantCultureIgnoreCase))
            {
                item["DisplayQty"] = "0";
                item["CTListTemplate"] = "HighlightedBlue";
                return;
            }
            if (userSetAction.Equals("AddSU", StringComparison.InvariantCultureIgnoreCase))
            {
                item["DisplayQty"] = "1";
                item["CTListTemplate"] = "HighlightedGreen";
                return;
            }
        }
    }
}
