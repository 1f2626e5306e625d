/*
 * Applies a batch-number change, reported as a pair of pick-and-pack deltas, to the in-memory
 * business item tree. The source delta is the one flagged as a batch change, and the destination
 * is the first unflagged delta for the same item code, compared case-insensitively. If the given
 * sub-line already matches the moved quantity and the destination bin, it is relabelled in place.
 * Otherwise the quantity is taken off the matching sub-line in the parent's first child, and
 * sub-lines with nothing left, their bin allocations and then emptied lines are removed.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Services.PickAndPack;
using PickAndPackDelta = CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers

{
    public partial class PickAndPackController : BaseController
    {
        private static void DoChangeDistNumber(WMSConnection conn, BusinessItem parent, SubBusinessItemContainer line, SubBusinessItemContainer subLine,List<PickAndPackDelta> deltas)
        {
            var changedSrc = deltas.FirstOrDefault(k => k.IsChangeDistNumber);
            if (changedSrc != null)
            {
                var changedDest = deltas.FirstOrDefault(k => k.IsChangeDistNumber == false && k.ItemCode.EqualsICIC(changedSrc.ItemCode));
                if (changedDest != null)
                {
                    // Only the magnitude of the destination delta is used as the moved quantity.
                    var qty = Math.Abs(changedDest.DeltaQuantity);
                    // The source delta takes stock out, so a source delta of -5 matches a sub-line
                    // whose RelQtty is 5 and whose bin is the destination bin.
                    if (subLine.Properties["RelQtty"] == (changedSrc.DeltaQuantity * -1.0) && subLine.Properties["BinAbs"] == changedDest.BinAbs)
                    {
                        subLine.Properties["DistNumber"] = changedDest.BatchNumber;
                        // Location holds the bin code looked up from the destination's absolute
                        // bin entry, not the entry itself.
                        subLine.Properties["Location"] = conn.BinCode(changedDest.BinAbs);
                    }
                    else
                    {
                        // Lines in the parent's first child are matched on item code and on the
                        // source delta's bin stored in PKL2BinAbs.
                        var parentLine = parent.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(changedSrc.ItemCode) && k.GetValue<int>("PKL2BinAbs") == changedSrc.BinAbs);
                        if (parentLine != null)
                        {
                            var parentSubLine = parentLine.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(changedSrc.BatchNumber));
                            parentSubLine.Properties["RelQtty"] -= qty;
                            // Shows ordered over handled quantity, rounded and formatted with the
                            // SAP quantity settings: Quantity 10, PickQtty 2 and RelQtty 3 give
                            // "10/5".
                            parentSubLine.Properties["DisplayQty"] = string.Format("{0}/{1}", (Math.Round(parentSubLine.Properties["Quantity"], FormattingSapSettings.Manager.QtyPrecision)).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), (Math.Round((parentSubLine.Properties["PickQtty"] + parentSubLine.Properties["RelQtty"]), FormattingSapSettings.Manager.QtyPrecision)).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                            if ((parentSubLine.Properties["RelQtty"] <= 0) && (parentSubLine.Properties["PickQtty"] <= 0))
                            {
                                // The bin allocation belonging to the sub-line is found by their
                                // shared LineId before either is removed.
                                var lineAlloc = parentLine.BinAllocations.FirstOrDefault(k => k.GetValue<int>("LineId") == parentSubLine["LineId"]);
                                parentLine.SubLines.Remove(parentSubLine);
                                parentLine.BinAllocations.Remove(lineAlloc);
                                if (parentLine.SubLines.Count == 0)
                                {
                                    Thread.Sleep(3000);
                                    parent.Childs[0].Properties.Remove(parentLine);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
