/*
 * Adds one source item `from` to the target line `itm`, choosing the path by the header Type of
 * `from`. "None" merges into an existing plain sub line or appends one, "BN" appends one batch sub
 * line, and "SN" appends one sub line per serial number. Each new sub line takes its index in
 * `itm.SubLines` as LineId, and bin allocations refer to that LineId.
 */
using CylaLia.Base;
using CylaLia.Base.Serialization;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        private SubBusinessItemContainer AddNewSubLine(WMSConnection conn, BusinessItem to, BusinessItem from, SubBusinessItemContainer itm)
        {
            SubBusinessItemContainer res = new SubBusinessItemContainer();

            string type = from["Type"];
            bool fromBinEnabled = from["FromBinEnabled"];
            // An item Type of SN counts as 1 here; the SN branch below sets each serial's quantity
            // to 1 itself.
            double qty = type.Equals("SN")? 1: from["Quantity"];
            double qtycw = from["QuantityCatchWeight"];
            string distNumber = from.Header["DistNumber"];
            int newLineId = 0;
            int binAbsEntry = from.Header["BinAbsEntry"];

            if (from.Header["Type"].ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase))
            {

                // Plain items merge into the line `itm` they are added to.
                var toline = itm;

                SubBusinessItemContainer toBinLine = null;

                if (fromBinEnabled)
                {
                    // With bins, an existing sub line is reused only if it already has an
                    // allocation for the same bin, and sub lines with an SUCode property are never
                    // merged into; otherwise toBinLine stays null and a new sub line is appended.
                    var binAlloc = toline.BinAllocations.FirstOrDefault(k => k["BinAbsEntry"] == binAbsEntry);
                    if (binAlloc != null)
                        toBinLine = toline.SubLines.FirstOrDefault(s => s["LineId"] == binAlloc["LineId"] && !s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)));
                }
                else
                    toBinLine = toline.SubLines.FirstOrDefault(s => !s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)));

                if (toBinLine == null)
                {
                    res = new SubBusinessItemContainer();
                    res["Quantity"] = qty;
                    itm.SubLines.Add(res);
                    // LineId equals the position in SubLines: with three existing sub lines the
                    // new one gets LineId 3.
                    newLineId = itm.SubLines.Count - 1;
                    res["LineId"] = newLineId;
                }
                else
                {
                    // When merging, res stays the empty container made at the start, so the caller
                    // gets no LineId back.
                    BusinessItemTools.ModifyExistingSubLineQuantity(toBinLine, qty, false, 1, 0);
                    newLineId = toBinLine["LineId"];
                }


                // When an existing sub line was merged, newLineId holds that sub line's LineId here.
                if (fromBinEnabled && binAbsEntry > 0)
                {
                    // Runs only for bin-enabled sources with a positive bin entry, linking the
                    // quantity to the created or merged sub line.
                    BusinessItemTools.ModifyLineBinAllocations(toline, qty, binAbsEntry, newLineId, 0, null, null);
                }
            }
            else if (from.Header["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
            {
                res = new SubBusinessItemContainer();
                res["Quantity"] = qty;
                res["QuantityCatchWeight"] = qtycw;
                res["DistNumber"] = distNumber;
                itm.SubLines.Add(res);

                newLineId = itm.SubLines.Count - 1;
                res["LineId"] = newLineId;
                SerializationTool.CopySerializationData(res, from);

                // Unlike the None path, a batch always adds a fresh allocation entry, even for a
                // bin already allocated on this line.
                if (fromBinEnabled)
                {
                    var bin = new SubBusinessItemContainer();
                    bin["BinAbsEntry"] = binAbsEntry;
                    bin["Quantity"] = qty;
                    bin["LineId"] = newLineId;
                    bin["DistNumber"] = distNumber;
                    itm.BinAllocations.Add(bin);
                }
            }
            else if (from.Header["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
            {
                // Serial numbers come as one semicolon-separated string: "A;B" yields two sub
                // lines of quantity 1, raises the source Quantity by 2, and leaves res as the last
                // sub line.
                var newdistnumbers = distNumber.Split(';');
                foreach(string newnrs in newdistnumbers)
                {
                    res = new SubBusinessItemContainer();
                    res["Quantity"] = 1;
                    res["DistNumber"] = newnrs;
                    itm.SubLines.Add(res);

                    newLineId = itm.SubLines.Count - 1;
                    res["LineId"] = newLineId;
                    from["Quantity"] += 1;

                    if (fromBinEnabled)
                    {
                        var bin = new SubBusinessItemContainer();
                        bin["BinAbsEntry"] = binAbsEntry;
                        bin["Quantity"] = 1;
                        bin["LineId"] = newLineId;
                        itm.BinAllocations.Add(bin);
                    }
                }
            }

            return res;
        }
    }
}
