/*
 * Sets or clears the selected quantities of a document line, of its sublines and of the matching
 * rows in the header's license plates, and checks whether a line is fully selected.
 * SelectAllInLine chooses its path by the line's ItemType. For an SU line, SelectAllInLicensePlate
 * first walks that plate and every nested SU plate. Then the line and its row in the master plate
 * are updated. Other lines copy Quantity into SelectedQty, or write 0, on the line, its sublines
 * and the matching plate rows. IsAllInLineSelected reads those quantities back through the same SU
 * or non-SU split.
 */
using System;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Enums;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.SU;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// SelectAll copies each Quantity into SelectedQty. Every other mode writes 0f, so it acts
        /// as a clear.
        /// </summary>
        private void SelectAllInLine(BusinessItem header, SubBusinessItemContainer line, LineSelectionModeEnum mode)
        {
            string itemType = line["ItemType"];
            string manageType = line["ManageType"];
            string itemCode = line["ItemCode"];
            string headerSUCode = header["SUCode"];
            string lineSUCode = line["MasterSuCode"];
            // True when the line sits under a master SU other than the header's own SU. The result
            // is only used later to skip plate rows during select-all.
            bool isOutOfSU = !headerSUCode.EqualsICIC(lineSUCode);
            // The plate is looked up by the line's MasterSuCode, not by the header's SUCode, so it
            // is the plate that directly holds this line.
            LicensePlate headerLP = DocumentsTools.FindLicencePlate(header, lineSUCode);
            if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
            {
                // The nested plate and all plates inside it are updated before this line and its
                // row in the master plate.
                SelectAllInLicensePlate(header, itemCode, mode);

                if (mode == LineSelectionModeEnum.SelectAll)
                    line["SelectedQty"] = line["Quantity"];
                else line["SelectedQty"] = 0f;
                // Only the first row whose ItemCode matches, ignoring case, is updated here. The
                // non-SU branch updates every matching row.
                var mlineTmp = headerLP.Childs[0].Properties.Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (mode == LineSelectionModeEnum.SelectAll)
                    mlineTmp["SelectedQty"] = mlineTmp["Quantity"];
                else mlineTmp["SelectedQty"] = 0f;
                // Clearing empties both action fields and resets the row template. Any other mode
                // only fills in NoAction when UserSetAction is empty, so an action already chosen
                // survives a reselect.
                if (mode == LineSelectionModeEnum.NoSelection)
                {
                    LicensePlate maskLP = DocumentsTools.FindLicencePlate(header, itemCode);
                    maskLP["UserSetAction"] = string.Empty;
                    maskLP["ActionAtTransactionEnd"] = string.Empty;
                    SetRowVisualTemplateForSU(line, string.Empty);
                }
                else
                {
                    LicensePlate maskLP = DocumentsTools.FindLicencePlate(header, itemCode);
                    var action = maskLP.GetValue<string>("UserSetAction");
                    if (string.IsNullOrEmpty(action))
                    {
                        maskLP["UserSetAction"] = ActionAtTransactionEndEnum.NoAction.ToString();
                        maskLP["ActionAtTransactionEnd"] = ActionAtTransactionEndEnum.NoAction.ToString();
                        SetRowVisualTemplateForSU(line, ActionAtTransactionEndEnum.NoAction.ToString());
                    }

                }
            }
            else
            {
                // The B and S branches do the same work: the line and all of its sublines are set.
                // Any other manage type sets only the line itself.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (mode == LineSelectionModeEnum.SelectAll)
                        line["SelectedQty"] = line["Quantity"];
                    else line["SelectedQty"] = 0f;
                    foreach (var subline in line.SubLines)
                    {
                        if (mode == LineSelectionModeEnum.SelectAll)
                            subline["SelectedQty"] = subline["Quantity"];
                        else subline["SelectedQty"] = 0f;
                    }
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (mode == LineSelectionModeEnum.SelectAll)
                        line["SelectedQty"] = line["Quantity"];
                    else line["SelectedQty"] = 0f;
                    foreach (var subline in line.SubLines)
                    {
                        if (mode == LineSelectionModeEnum.SelectAll)
                            subline["SelectedQty"] = subline["Quantity"];
                        else subline["SelectedQty"] = 0f;
                    }
                }
                else
                {
                    if (mode == LineSelectionModeEnum.SelectAll)
                        line["SelectedQty"] = line["Quantity"];
                    else line["SelectedQty"] = 0f;
                }

                // For example, SelectedQty 5 of Quantity 5 gives "5/5", and after a clear it gives
                // "0/5".
                line["DisplayQty"] = string.Format("{0}/{1}", line["SelectedQty"], line["Quantity"]);
                SetRowVisualTemplate(line);
                // Collects every row of the master plate's first child with this ItemCode, not
                // just the first one.
                var mline = headerLP.Childs[0].Properties.Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                
                foreach (var mlineTmp in mline)
                {
                    // For a line outside the header's SU, select-all leaves rows with SelectedQty
                    // 0 untouched and fills only rows that already have a selection. Clearing
                    // still zeroes every row.
                    if (isOutOfSU && mode == LineSelectionModeEnum.SelectAll && mlineTmp["SelectedQty"] == 0)
                        continue;

                    if (mode == LineSelectionModeEnum.SelectAll)
                        mlineTmp["SelectedQty"] = mlineTmp["Quantity"];
                    else mlineTmp["SelectedQty"] = 0f;
                    // Rows without sublines are skipped here, so only the row quantity changes.
                    if (mlineTmp.SubLines != null)
                    {
                        // Every subline of each unit row is set.
                        foreach (var mSubLine in mlineTmp.SubLines)
                            if (mode == LineSelectionModeEnum.SelectAll)
                                mSubLine["SelectedQty"] = mSubLine["Quantity"];
                            else mSubLine["SelectedQty"] = 0f;
                    }
                }
            }

        }
        /// <summary>
        /// Unlike the SU branch of SelectAllInLine, only UserSetAction is changed here, not
        /// ActionAtTransactionEnd. The recursion depth follows how deeply the plates are nested.
        /// </summary>
        private void SelectAllInLicensePlate(BusinessItem header, string suCode, LineSelectionModeEnum mode)
        {
            LicensePlate maskLP = DocumentsTools.FindLicencePlate(header, suCode);

            if (mode == LineSelectionModeEnum.NoSelection)
            {
                maskLP["UserSetAction"] = string.Empty;
            }
            else
            {
                var action = maskLP.GetValue<string>("UserSetAction");
                if (string.IsNullOrEmpty(action))
                    maskLP["UserSetAction"] = ActionAtTransactionEndEnum.NoAction.ToString();
            }

            // Each row's own SelectedQty is set first. An SU row then recurses into the plate
            // named by its ItemCode, while an item row sets its sublines.
            foreach (var mline in maskLP.Childs[0].Properties)
            {
                string itemType = mline["ItemType"];
                string manageType = mline["ManageType"];
                string itemCode = mline["ItemCode"];
                if (mode == LineSelectionModeEnum.SelectAll)
                    mline["SelectedQty"] = mline["Quantity"];
                else mline["SelectedQty"] = 0f;
                if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
                    SelectAllInLicensePlate(header, itemCode, mode);
                else
                {
                    if (mline.SubLines != null)
                    {
                        foreach (var mSubLine in mline.SubLines)
                            if (mode == LineSelectionModeEnum.SelectAll)
                                mSubLine["SelectedQty"] = mSubLine["Quantity"];
                            else mSubLine["SelectedQty"] = 0f;
                    }
                }


            }
        }
        /// <summary>
        /// Returns false at the first failed check and true otherwise. An SU line is judged by
        /// IsAllInLicensePlateSelected, and any other line by its own quantities only.
        /// </summary>
        private bool IsAllInLineSelected(BusinessItem header, SubBusinessItemContainer line)
        {
            bool retValue = true;
            string itemType = line["ItemType"];
            string manageType = line["ManageType"];
            string itemCode = line["ItemCode"];

            string headerSUCode = header["SUCode"];


            LicensePlate headerLP = DocumentsTools.FindLicencePlate(header, headerSUCode);

            if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
            {
                var selected = IsAllInLicensePlateSelected(header, itemCode);
                if (!selected)
                    return false;

            }
            else
            {
                // Requires an exact match, so a partial selection such as 3 of 5 returns false.
                if (line["SelectedQty"] != line["Quantity"])
                    return false;
            }

            return retValue;
        }
        
    }
}
