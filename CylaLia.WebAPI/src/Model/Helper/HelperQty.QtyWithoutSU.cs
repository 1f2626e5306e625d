/*
 * Works out two quantities for one line of a business item: the line's quantity minus what sits in
 * SU-coded sublines, and the summed catch weight of sublines not yet in the database. Both methods
 * look for the line among value.Childs[0].Properties. If WMSLineNum is not -1 it selects the line;
 * otherwise the item code does, compared case-insensitively. Both return 0 when no line matches.
 */
using System;
using System.Linq;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Model.Helper;

partial class HelperQty
{
    private double GetQtyWithoutSU(BusinessItem.BusinessItem value, string itemCode = "")
    {
        decimal RemainingItems = 0M;

        // The setting short-circuits to 0 before any lookup, whatever the item holds.
        if (DoNotUseQtyWithoutSU)
            return (double)RemainingItems;

        if (value.Childs.Count > 0 && value.Childs[0].Properties.Count > 0)
        {
            BusinessItem.SubBusinessItemContainer line;
            if (WMSLineNum != -1)
                line = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == WMSLineNum);
            else
            {
                // UoM narrows the match only when set, so the same item code in two units resolves
                // to the first line otherwise.
                if (string.IsNullOrEmpty(UoM))
                    line = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                else
                    line = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && p.Properties["UoM"].Equals(UoM, StringComparison.InvariantCultureIgnoreCase));
            }

            if (line != null)
            {
                // Counts only sublines that carry SUCode but lack OutFromSU, then converts by
                // NumPerMsr (default 1): SU sublines of 6 and 4 with NumPerMsr 2 give 5.
                var outFromSU = line.SubLines.Where(s => !s.Properties.Exists(p => p.Name.Equals("OutFromSU", StringComparison.InvariantCultureIgnoreCase)) && s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase))).Sum(sl => sl.GetValue<decimal>("Quantity"));
                outFromSU /= line.GetValue("NumPerMsr", decimal.One);

                // All three conditions must hold for catch weight to replace the line Quantity as
                // the starting amount.
                if (line.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument")) && line["SalesUoMFromBaseDocument"] && line.SubLines.Any(k => k.Properties.Exists(w => w.Name.EqualsICIC("QuantityCatchWeight"))))
                {
                    RemainingItems += (decimal)line.SubLines.Sum(k => (double)k["QuantityCatchWeight"]) - outFromSU;
                }
                else
                {
                    // Quantity 12 with outFromSU 5 leaves 7.
                    RemainingItems += (decimal)line.Properties["Quantity"] - outFromSU;
                }
            }
        }

        // A result such as -3 becomes 0 unless negatives are allowed.
        if (!AllowNegativeQuantity)
            return (double)Math.Max(RemainingItems, 0);
        else
            return (double)RemainingItems;
    }

    private double GetQtyCatchWeight(BusinessItem.BusinessItem value, string itemCode = "")
    {
        double QuantityCatchWeight = 0;
        if (value.Childs.Count > 0 && value.Childs[0].Properties.Count > 0)
        {

            BusinessItem.SubBusinessItemContainer line;
            if (WMSLineNum != -1)
                line = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == WMSLineNum);
            else
            {
                // Unlike the first method, UoM plays no part in choosing the line here.
                line = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            }

            if (line != null)
            {
                // Only sublines whose InDb is false and that have QuantityCatchWeight add to the
                // total.
                var cwQty = line.SubLines.Where(s => s.Properties.GetValue<bool>("InDb").Equals(false) && s.Properties.Exists(p => p.Name.Equals("QuantityCatchWeight", StringComparison.InvariantCultureIgnoreCase))).Sum(sl => sl.GetValue<double>("QuantityCatchWeight"));
                QuantityCatchWeight += cwQty;
            }

        }
        // Negative totals are always clamped to 0 here, with no AllowNegativeQuantity check.
        return Math.Max(QuantityCatchWeight, 0);
    }
}
