/*
 * Helpers for storage-unit (SU) handling in goods issue lines. They fill in missing display and
 * location properties on sub-lines, match plates and lines by SU code, item code, child line
 * number or batch, and remove an SU's sub-lines along with their bin allocations. They also
 * recompute quantities for one WMS line through HelperQty.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {

        /// <summary>
        /// Only sets properties that are missing, so values already on the item are kept.
        /// </summary>
        private void SetRequiredProperties(SubBusinessItemContainer line, SubBusinessItemContainer itm)
        {
            if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                itm.Properties["Highlighted"] = false;

            if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                itm.Properties["WMSLineNum"] = itm.Properties.GetValue<int>("LineId");

            if (!itm.Properties.Exists(prp => prp.Name.Equals("OpenQuantity")))
                itm.Properties["OpenQuantity"] = 0;


            // The location comes from the bin allocation with the same LineId, giving its bin code
            // and BinAbs. Without one it falls back to the parent line's WhsCode, and BinAbs stays
            // unset.
            if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
            {
                if (line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                {
                    var bin = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);
                    itm.Properties["Location"] = Connection.BinCode(bin.GetValue<int>("BinAbsEntry"));
                    itm.Properties["BinAbs"] = bin.GetValue<int>("BinAbsEntry");
                }
                else
                {
                    itm.Properties["Location"] = line.Properties["WhsCode"];
                }
            }

            if (!itm.Properties.Exists(prp => prp.Name.Equals("DisplayQty")))
            {
                // DisplayQty is the quantity formatted with the configured quantity number format.
                itm.Properties["DisplayQty"] = itm["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
            }
        }

        private static bool HasSUCode(LicensePlate plate, string suCode)
        {
            // Reads SUCode with a null default, so a plate without the property yields null before
            // the comparison.
            return plate.GetValue<string>("SUCode", null).EqualsICIC(suCode);
        }

        private static bool HasItemCode(SubBusinessItemContainer line, string suCode)
        {
            // The item code is trimmed before it is compared with the given code.
            return line.GetValue<string>("ItemCode").Trim().EqualsICIC(suCode);
        }

        private static void RemoveSULines(SubBusinessItemContainer it, string suCode)
        {
            // Skips sub-lines with no SUCode property before reading it. ToList takes a snapshot,
            // so SubLines is not changed while this query is still enumerating it.
            var suSubLines = it.SubLines.Where(k => k.Properties.Exists(e => e.Name.EqualsICIC("SUCode")) && k.GetValue<string>("SUCode").EqualsICIC(suCode)).ToList();

            foreach (var subLine in suSubLines)
            {
                var lineId = subLine["LineId"];
                // Removes at most one bin allocation per sub-line, the first one whose LineId
                // matches.
                var binAllocation = it.BinAllocations.FirstOrDefault(k => k.GetValue<int>("LineId") == lineId);
                if (binAllocation != null)
                    it.BinAllocations.Remove(binAllocation);
            }
            suSubLines.ForEach(k => it.SubLines.Remove(k));
        }

        private void SetQuantities(BusinessItem to, SUTools suTools, int wmslinenum)
        {
            // Assumes the item has at least one child, and takes the first property container
            // whose WMSLineNum matches. If none matches, nothing changes.
            var toContainer = to.Childs[0].Properties.Where(k => k.GetValue<int>("WMSLineNum").Equals(wmslinenum)).FirstOrDefault();
            if (toContainer != null)
            {
                var itemCode = toContainer.GetValue<string>("ItemCode").Trim();
                var helper = new HelperQty(to, toContainer.Properties, Connection, itemCode, toContainer.GetValue<int>("WMSLineNum"),
                    suTools.GetLicensePlateFromShortValue(Connection, to.LicensePlates, true), -1, false, "", false, false, true, false, null, false);
                // Sets the quantity property first, then the quantity in SU.
                helper.SetQuantityProperty();
                helper.SetQuantityInSU();
            }
        }

        private static bool IsItemLine(SubBusinessItemContainer l, string itmCode)
        {
            // Case-insensitive invariant comparison, without the trimming HasItemCode applies.
            return l["ItemCode"].Equals(itmCode, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool IsChildLine(SubBusinessItemContainer d, BusinessItem from)
        {
            // Matches the sub-line whose LineId equals the source header's WMSLineNumChild.
            return d["LineId"] == from.Header["WMSLineNumChild"];
        }

        private static bool HasDistNumber(SubBusinessItemContainer d, BusinessItem from)
        {
            return d["DistNumber"] == from.Header["DistNumber"];
        }
    }
}
