/*
 * Computes the quantity of one item code held on storage units (license plates). GetQtyWithSU
 * first flattens the plate tree into one list, optionally narrows it to one base document, then
 * sums matching child lines. Plates with no child lines count as one unit when their Type equals
 * the item code. The instance settings ListSU, BaseDocEntry, UseWMSLineNumInSU, WMSLineNum, UoM
 * and DoNotUseSelected steer the selection, and UseWMSLineNumInSU is rewritten during the call.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CylaLia.WebAPI.Model.Helper
{
    partial class HelperQty
    {
        /// <summary>
        /// Returns the total for itemCode. Quantity from plates flagged by SUAction above 1 or a
        /// true TakeOut is also added to quantityAddOnlyItems, which is never reset here, so the
        /// caller's running value accumulates.
        /// </summary>
        private double GetQtyWithSU(BusinessItem.BusinessItem value, ref double quantityAddOnlyItems, string itemCode = "")
        {


            Double quantity = 0;

            // ListSU, when set, replaces the item's own plates as the starting set.
            List<LicensePlate> listQueueOrg = ListSU ?? value.LicensePlates;
            List<LicensePlate> listQueue = new List<LicensePlate>();
            List<LicensePlate> listHelperToRefill = new List<LicensePlate>();

            foreach (var lp in listQueueOrg)
            {
                listQueue.Add(lp);
                foreach (LicensePlate child in lp.LicensePlates)
                {
                    LicensePlate currentLicensePlate = child;
                    listQueue.Add(currentLicensePlate);
                    int cntCurrent = currentLicensePlate.LicensePlates.Count;
                    // Expands deeper levels breadth first, using listHelperToRefill as a queue.
                    // For plate A with child B, B holding C and D, and C holding E, listQueue ends
                    // as A, B, C, D, E. The inner while ends after one pass because the foreach
                    // counts cntCurrent down to zero.
                    while (true)
                    {
                        while (cntCurrent != 0)
                        {
                            foreach (var licPlate in currentLicensePlate.LicensePlates)
                            {
                                listQueue.Add(licPlate);
                                listHelperToRefill.Add(licPlate);
                                cntCurrent--;
                            }
                        }

                        if (listHelperToRefill.Count == 0)
                        {
                            break;
                        }

                        currentLicensePlate = listHelperToRefill[0];
                        listHelperToRefill.Remove(currentLicensePlate);

                        cntCurrent = currentLicensePlate.LicensePlates.Count;
                    }
                }
            }

            // Filters by BaseDocEntry only when it is set and at least one plate header carries
            // that property. Plates without the value read as 0 and are dropped.
            if (BaseDocEntry > -1 && listQueue.SelectMany(su => su.Header).ToList().Exists(prp => prp.Name.Equals("BaseDocEntry", StringComparison.InvariantCultureIgnoreCase)))
                listQueue = listQueue.Where(su => su.GetValue<int>("BaseDocEntry", 0).Equals(BaseDocEntry)).ToList();


            // Writes back to the field, so once it is false it stays false for later calls on this
            // instance. It holds only when the item's first child list has more than one line for
            // itemCode.
            UseWMSLineNumInSU = UseWMSLineNumInSU &&
                                value.Childs.Count > 0 &&
                                value.Childs[0].Properties.Exists(k =>
                                    k.Properties.Exists(e => e.Name.EqualsICIC("ItemCode"))) &&
                                value.Childs[0].Properties.Where(k => k["ItemCode"] == itemCode).Count() > 1;

            foreach (var licPlate in listQueue)
            {
                // dynamic because licPlate["TakeOut"] is combined with it below.
                dynamic isAddOnlyItems = licPlate.Header.Exists(k => k.Name.EqualsICIC("SUAction")) && !string.IsNullOrEmpty(licPlate["SUAction"]) && Convert.ToInt32(licPlate["SUAction"]) > 1;
                if (!isAddOnlyItems && licPlate.Header.Exists(k => k.Name.EqualsICIC("TakeOut")) && licPlate["TakeOut"])
                    isAddOnlyItems = true;

                if (licPlate.Childs.Count > 0)
                {
                    IEnumerable<SubBusinessItemContainer> containers = null;

                    if (UseWMSLineNumInSU)
                    {
                        if (WMSLineNum != -1)
                            containers = licPlate.Childs[0].Properties.Where(p => p.Properties["WMSLineNum"] == WMSLineNum &&
                                                                                p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    }

                    // Without a WMS line match, lines are matched by item code. When UoM is set,
                    // item code plus UoM is tried first, falling back to item code alone if
                    // nothing matches.
                    if (containers == null)
                    {
                        if (string.IsNullOrEmpty(UoM))
                            containers = licPlate.Childs[0].Properties.Where(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        else
                        {
                            containers = licPlate.Childs[0].Properties.Where(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) &&
                                                                                 p.Properties["UoM"].Equals(UoM, StringComparison.InvariantCultureIgnoreCase));
                            if (containers.FirstOrDefault() == null)
                                containers = licPlate.Childs[0].Properties.Where(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        }
                    }

                    if (containers != null)
                    {
                        foreach (var container in containers)
                        {
                            var takeOut = container.Properties.FirstOrDefault(pr => pr.Name.Equals("SelectedQty", StringComparison.InvariantCultureIgnoreCase));

                            dynamic qty = takeOut?.Value;
                            if (qty != null && DoNotUseSelected)
                                qty = null;

                            // A selected quantity is extended by the Quantity of sublines that
                            // have no SelectedQty. For example, SelectedQty 3 plus sublines of 2
                            // and 1 gives 6.
                            if (!DoNotUseSelected && qty != null)
                                qty += container.SubLines.Where(k => !k.Properties.Exists(w => w.Name.EqualsICIC("SelectedQty"))).Sum(s => s.GetValue<double>("Quantity"));

                            // Falls back to the line's Quantity when there is no selected value or
                            // DoNotUseSelected is set.
                            quantity += qty ?? Convert.ToDouble(container.Properties["Quantity"]);

                            if (isAddOnlyItems)
                                quantityAddOnlyItems += qty ?? Convert.ToDouble(container.Properties["Quantity"]);

                            if (container.Properties.Exists(k => k.Name.EqualsICIC("NewSUParent")))
                            {
                                string value2 = container.Properties.GetValue<string>("NewSUParent");
                                // For lines whose NewSUParent is "None", the SelectedQty of
                                // sublines marked OutFromSU is subtracted from the total.
                                // quantityAddOnlyItems is not reduced.
                                if (!string.IsNullOrEmpty(value2) && value2.EqualsICIC("None"))
                                {
                                    var outFromSU = container.SubLines.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("OutFromSU"))).Sum(s => s.GetValue<double>("SelectedQty"));
                                    quantity -= outFromSU;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A plate without child lines is treated as a single unit of the item named by
                    // its Type.
                    if (licPlate["Type"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                        quantity++;
                }
            }

            return quantity;
        }
    }
}
