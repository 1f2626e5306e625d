/*
 * Converts the item lines of one license plate from pack units to inventory units, using the pack
 * factors of the matching lines in the document. The plate is wrapped in a temporary container,
 * its non-SU lines are collected, and each line whose NumPerMsr is not 1 is matched by item code
 * against value's first child. The quantities of the line and its sub-lines are then multiplied by
 * that factor, and the line is reset to a factor of 1.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void ChangeUoMsToInventory(BusinessItem value, LicensePlate suToAdd, bool checkSelected = true)
        {

            if (suToAdd == null) return;
            // The plate is wrapped so that the line iterator, which walks a BusinessItem's license
            // plates, can run over it.
            WebAPI.Model.BusinessItem.BusinessItem suContainer = new WebAPI.Model.BusinessItem.BusinessItem();

            suContainer.LicensePlates.Add(suToAdd);
                                
            List<SubBusinessItemContainer> suLines = null;

            // With checkSelected, a line that carries SelectedQty equal to zero is dropped, while
            // a line without that property is kept.
            suLines = IterateActionOverItemsLicencePlates(suContainer, suLines, kk => kk["ItemType"] != "SU" && (!checkSelected || checkSelected && (!kk.Properties.Exists(h => h.Name.EqualsICIC("SelectedQty")) || kk["SelectedQty"] != 0f)));
            List<CylaLia.Base.SU.ItemIndex> subBusinessItemContainers = new List<CylaLia.Base.SU.ItemIndex>();
            var suTools = new CylaLia.Base.SU.SUTools();
            suTools.ListItemInSU(suToAdd, subBusinessItemContainers);
            suLines.Where(k => k.Properties.Exists(e=>e.Name.Equals("NumPerMsr")) && k["NumPerMsr"]!=1f).ToList().ForEach(
            line =>
            {
                string itemCode = line.GetValue<string>("ItemCode");
                string uom = line.GetValue<string>("UoM");
                string bp = line.Properties.Exists(k => k.Name.EqualsICIC("InvUoM")) ? line.GetValue<string>("InvUoM") : uom;
                // A match on both ItemCode and UoM is preferred; the fallback takes the first line
                // with the same ItemCode, and with no match the line is left unchanged.
                var parentLine= value.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode) && k.GetValue<string>("UoM").EqualsICIC(uom)).FirstOrDefault();
                if (parentLine == null) parentLine = value.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();
                if (parentLine != null)
                {
                    // For example, Quantity 3 with a parent NumPerMsr of 12 becomes 36, and
                    // QuantityBaseUnits becomes 36 too.
                    double numPerMsr =parentLine.GetValue<double>("NumPerMsr",1);
                    line["UoM"] = bp;
                    line["Quantity"] = line["Quantity"] * numPerMsr;
                    line["QuantityBaseUnits"] = line["Quantity"];
                    if (line.Properties.Exists(p => p.Name.EqualsICIC("SelectedQty2")))
                        line["SelectedQty2"] = line["SelectedQty2"] * numPerMsr;
                    if (line.Properties.Exists(p => p.Name.EqualsICIC("SelectedQty")))
                        line["SelectedQty"] = line["SelectedQty"] * numPerMsr;
                    // Setting the factor to 1 tells a later pass over these lines to skip this
                    // one.
                    line["NumPerMsr"] = 1d;
                    // Sub-lines are scaled by the same factor, but their UoM and NumPerMsr are not
                    // changed.
                    line.SubLines.ForEach(
                        sub =>
                        {
                            sub["Quantity"] = (sub["Quantity"]) * numPerMsr;
                            sub["QuantityBaseUnits"] = sub["Quantity"];
                            if (sub.Properties.Exists(p => p.Name.EqualsICIC("SelectedQty2")))
                                sub["SelectedQty2"] = sub["SelectedQty2"] * numPerMsr;
                            if (sub.Properties.Exists(p => p.Name.EqualsICIC("SelectedQty")))
                                sub["SelectedQty"] = sub["SelectedQty"] * numPerMsr;
                        });
                }
            });

        }
    }
}
