/*
 * Reshapes a pallet inventory item. It first validates the header and stops on a reported server
 * error. It then folds each AbsEntry group of bin allocations into one entry and rescales child
 * on-hand quantities by the unit factor. For internal warehouse transfers with bin handling,
 * SplitItemSBIsPerBin subtracts allocated bin quantities from each child. Children with positive
 * bin allocations are then expanded into one copied child per bin of the matching line property.
 * The passed item is changed in place and the same instance is returned.
 */
namespace CylaLia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Results;
    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.Tools.Documents;
    using CylaLia.Tools.WMSConfiguration;
    using CylaLia.WebAPI.Model.BO;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;

    public partial class WarehousesController : BaseController
    {
        public SimpleBusinessItem PalletOperations(SimpleBusinessItem value, TransactionWMS transactionWMS, string splitWOBinAbsPalett, string splitBinAbs, bool salesUoMFromBaseDocument)
        {
            if (value == null || value.Childs == null || value.Childs.Count == 0) return value;
            value.Header = Validation.ValidationResult.SBOPropertyAndTypeCompare(value.Header, "Silent_Inventory");
            // Validation reports failure through an inner_Err header key rather than by throwing,
            // so it is turned into an exception here before any quantity is touched.
            if (value.Header.ContainsKey("inner_Err")) throw new Exception("Inventory manager server error.\n" + value.Header["inner_Err"].ToString());
            var isCatchWeight = (bool)value.Header["IsCatchWeight"];
            var mngMethod = ((BusinessProperties)value.Header)["OnHandQty", "IssuePriBy"];
            // numPerMsr1 scales bin allocation quantities, and only when the method is Msr.
            // numPerMsr scales children and split sums, and only when the sales unit comes from
            // the base document. Otherwise each is 1, so dividing by it changes nothing.
            var numPerMsr1 = mngMethod.EqualsICIC("Msr") ? (double)value.Header["NumPerMsr"] : 1d;
            var numPerMsr = salesUoMFromBaseDocument ? (double)value.Header["NumPerMsr"] : 1d;

            // Both flags fall back to false when the named property is missing or has no such
            // value.
            var binAbsEnabled = value.Properties.FirstOrDefault(z => z.Name.EqualsICIC("MngMethod"))?.GetValue<bool>("BinEnabled", false) ?? false;
            var fromBinAbsEnabled = value.Properties.FirstOrDefault(z => z.Name.EqualsICIC("IssuePriBy"))?.GetValue<bool>("FromBinEnabled", false) ?? false;
            IEnumerable<string> listFieldsNameToChangeQty2 = new List<string>() { "OnHandQty" };
            if (value.BinAllocations.Any())
            {
                foreach (var bins in value.BinAllocations.GroupBy(pr => (int)pr["AbsEntry"]))
                {
                    var gsbis = bins.ToList();
                    var nbr = gsbis.Count;

                    // Within a group, the first SN entry without a DistNumber keeps the total;
                    // otherwise the group's first entry does.
                    var notEmptySBI = gsbis.FirstOrDefault(x => x["ObjectType"] == "SN" && string.IsNullOrEmpty(x["DistNumber"])) //no SN
                                      ??
                                      gsbis.FirstOrDefault();
                    if (notEmptySBI != null)
                        notEmptySBI.Properties["Quantity"] = gsbis.Sum(p => (double)p["Quantity"]) / numPerMsr1;


                    for (var i = 0; i < nbr; i++)
                    {
                        if (ReferenceEquals(gsbis[i], notEmptySBI)) continue;
                        // The other entries stay in BinAllocations but carry no quantity or dates,
                        // so the group total lives on one entry only.
                        gsbis[i].Properties["Quantity"] = 0;
                        gsbis[i].Properties["QuantityBaseUnits"] = 0;
                        gsbis[i].Properties["AdmissionDate"] = null;
                        gsbis[i].Properties["ExpiryDate"] = null;
                    }
                }
            }
            foreach (SimpleBusinessItem item in value.Childs)
            {
                if (!mngMethod.EqualsICIC("Msr"))
                {
                    // Example: OnHandQty 10, numPerMsr 3, QtyPrecision 2 gives 3.33; a midpoint
                    // such as 2.345 becomes 2.35.
                    item.Header["OnHandQty"] = Math.Round(item.Header["OnHandQty"] / numPerMsr,
                        FormattingSapSettings.Manager.QtyPrecision,
                        MidpointRounding.AwayFromZero);
                    // The list holds only OnHandQty, so the rounded value is written back to the
                    // same field.
                    foreach (var s in listFieldsNameToChangeQty2)
                        item.Header[s] = item.Header["OnHandQty"];
                }
            }

            #region Ilosc w polach Qty mają być rozbijane na pola binów absolutnych

            // Splitting runs only for internal transfers, and only when bin handling is enabled on
            // either side.
            if ((binAbsEnabled || fromBinAbsEnabled) && transactionWMS == TransactionWMS.InternalWarehouseTransfer)
                value.Childs = SplitItemSBIsPerBin(value, transactionWMS, numPerMsr, salesUoMFromBaseDocument, isCatchWeight);

            if (value.Childs.OfType<SimpleBusinessItem>().SelectMany(k => k.BinAllocations).Any(j => j.GetValue<int>("BinAbs",0)!=0)) //odejmij SBI dla bin <>0
            {
                // ToList takes a snapshot because copies are appended to Childs inside the loop.
                // Enumerating Childs directly would fail once it changes, and the appended copies
                // are not expanded again.
                foreach (var subLine in value.Childs.ToList())
                {
                    if (!subLine.BinAllocations.Any(n => n.GetValue<double>("Quantity", 0) > 0)) continue;
                    foreach (var prp in value.Properties.OfType<SimpleBusinessItem>().Where(prp => prp.Properties["LineId"] == subLine["LineId"]).ToList())
                    {
                        var numPerMsrForAlt = prp["NumPerMsr"] != null ? (double) (prp["NumPerMsr"]?? 1.0):1.0;
                        foreach (var bin in prp.BinAllocations)
                        {
                            // Example: bin Quantity 2 with NumPerMsr 12 gives a copy carrying 24
                            // base units.
                            var quantityBaseUnits = bin["Quantity"] * numPerMsrForAlt;
                            var new_subLine = subLine.Copy(quantityBaseUnits, (int)bin.Properties["BinAbs"], true);
                            // AbsEntry is dropped so the copy identifies its bin only through
                            // BinAbs.
                            new_subLine.Properties.Remove("AbsEntry");
                            // Allocations with ObjectType 9 travel with the copy, which also takes
                            // its LineNum and base line from BaseLineNumber.
                            if (bin.GetValue<int>("ObjectType") == 9)
                            {
                                new_subLine.BinAllocations.Add(bin);
                                new_subLine.SetProperty("SerialAndBatchNumbersBaseLine", bin["BaseLineNumber"], 0);
                                new_subLine.Properties["LineNum"] = bin["BaseLineNumber"];

                            }

                            value.Childs.Add(new_subLine);
                        }
                        if (value.Type.EqualsICIC("AltUom") && prp.BinAllocations.Any())
                            ((List<SubBusinessObject>)value.Properties).Add(prp);
                    }

                    if(value.Type.EqualsICIC("AltUom"))
                        ((List<SubBusinessObject>) value.Properties).RemoveAll(z => z == subLine);
                }
            }

            #endregion
            return value;
        }

        /// <summary>
        /// Subtracts each child's allocated bin total, matched by LineId and AbsEntry, from its
        /// OnHandQty. It drops children left at exactly zero and returns the rest as a new list in
        /// their original order.
        /// </summary>
        private List<SubBusinessItem> SplitItemSBIsPerBin(SimpleBusinessItem value, TransactionWMS transactionWMS, double numPerMsr, bool salesUoMFromBaseDocument, bool isCatchWeight)
        {
            List<SimpleBusinessItem> toRemove = new List<SimpleBusinessItem>();
            IEnumerable<string> listFieldsNameToChangeQty = new List<string>() { "OnHandQty" };


            for (short i = 0; i < value.Childs.Count; i++)
            {
                // Yields the child's own LineId once per matching property; when nothing matches,
                // the child is skipped below.
                var allLineIds = value.Properties.Where(pr => (int)pr["LineId"] == (int)((SimpleBusinessItem)value.Childs[i]).Header["LineId"])
                    .Select(k => (int)((SimpleBusinessItem)k)["LineId"]);
                var allbinAbs = value.BinAllocations.Where(pr => allLineIds.Contains((int)pr.Properties["LineId"]))
                    .Select(f => (int)(f.Properties["AbsEntry"]));
                var bins = value.BinAllocations.Where(pr => allLineIds.Contains((int)pr.Properties["LineId"])).GroupBy(k => (int)k["AbsEntry"]);

                // Loops over a single element so that continue can skip a child whose AbsEntry has
                // no allocations.
                foreach (SimpleBusinessItem sbi in new[] { value.Childs[i] })
                {
                    if (!allbinAbs.Contains((int)sbi.Header["AbsEntry"])) continue;

                    var binabs = (int)sbi.Header["AbsEntry"];
                    // The Contains check above guarantees a group with this key, so First finds
                    // it.
                    var gsbis = bins.First(b => b.Key == binabs);
                    var sumBin = 0.0;
                    // Other transactions sum Quantity scaled to base units; internal transfers sum
                    // QuantityBaseUnits directly.
                    if (transactionWMS != TransactionWMS.InternalWarehouseTransfer)
                        sumBin = (double)gsbis.Sum(gsbi => (double)gsbi["Quantity"]) *
                                 (salesUoMFromBaseDocument ? numPerMsr : 1.0);
                    else
                        sumBin = (double)gsbis.Sum(gsbi => (double)gsbi["QuantityBaseUnits"]);

                    var newQty = (double)sbi.Header["OnHandQty"];
                    if (isCatchWeight && transactionWMS == TransactionWMS.Receipt)
                        sumBin = sumBin * numPerMsr;
                    // Example: OnHandQty 10 with group base units 4 and 6 leaves 0 and removes the
                    // child; OnHandQty 12 leaves 2.
                    var remainingQty = newQty - sumBin;
                    // The bin's line is looked up only among the first child's properties.
                    var subLine = binabs > 0 && value.Childs.Any()
                        ? ((List<SubBusinessItem>)value.Childs)[0]
                            .Properties.FirstOrDefault(k => k.GetValue<int>("BinAbs", 0) == binabs)
                        : null;
                    if (subLine?.GetValue<double>("RelQtty", 0) > 0)
                    {
                        // With released quantity, only the unreleased part is subtracted. Example:
                        // Quantity 8 and RelQtty 3 give 5, so OnHandQty 10 leaves 5.
                        var qty = Math.Max(subLine.GetValue<double>("Quantity", 0) - subLine.GetValue<double>("RelQtty", 0), 0);
                        remainingQty = newQty - qty;
                    }
                    else
                        sbi.Header["OnHandQty"] = remainingQty;
                    // The comparison is exact, so only a remainder of exactly zero removes the
                    // child.
                    if (remainingQty == 0)
                        toRemove.Add(sbi);
                    else
                        foreach (var s in listFieldsNameToChangeQty)
                            sbi.Header[s] = remainingQty;
                }
            }
            return value.Childs.Where(d => !toRemove.Contains(d as SimpleBusinessItem)).ToList();
        }
    }
}
