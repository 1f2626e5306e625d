/*
 * Recomputes a line's quantity display fields for an item: it totals the picked quantity, formats
 * it against the open quantity, sets the "Completed" flag and clears or creates the other
 * properties named in PropertyList. The picked quantities come from GetQtyWithoutSU and
 * GetQtyWithSU. NumInSale comes from the first child row with a matching ItemCode, or else from
 * the database. The rounding precision and number format come from the shared formatting settings,
 * so every quantity string is written the same way.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Model.Helper
{
    internal partial class HelperQty
    {
        private void SetEmptyQuantityIfHideSUOptions()
        {
            double qtyFromBBD = 0;
            // qtyFromBBD is filled through the ref argument of GetQtyWithSU on the next line. That
            // amount is then moved out of the with-SU total and into the without-SU total.
            double qtyFromBBD_HidenSU = GetQtyWithoutSU(Value, ItemCode);
            double qtyFromBBD_HidenSU_InvSU = GetQtyWithSU(Value, ref qtyFromBBD, ItemCode);
            qtyFromBBD_HidenSU_InvSU -= qtyFromBBD;
            qtyFromBBD_HidenSU += qtyFromBBD;
            // bi is set only when Value has children and the first child holds rows with an
            // "ItemCode" property. It is then the first such row whose ItemCode matches, ignoring
            // case. Otherwise it is null, which forces the database lookup below.
            SubBusinessItemContainer bi = Value.Childs.Count > 0 ? (Value.Childs[0].Properties)
                .Exists(k => k.Properties.Exists(e => e.Name.EqualsICIC("ItemCode"))) == false ?
                null : (Value.Childs[0].Properties).FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(ItemCode)) : null;
            dynamic NumInSale = bi?.Properties.Exists(q => q.Name.EqualsICIC("NumInSale")) == true ? bi["NumInSale"] : null;
            double qtyNOTInvSU = qtyFromBBD_HidenSU + qtyFromBBD_HidenSU_InvSU;
            // Single quotes in ItemCode are doubled so they stay inside the N'...' literal.
            NumInSale = NumInSale == null ? Conn.ExecuteScalar<double>(@"SELECT ""NumInSale"" FROM ""OITM"" " + Conn.GetWithNoLock() + @" WHERE ""ItemCode"" = N'" + ItemCode?.Replace("'", "''") + "'") : NumInSale;
            // NumInSale is dynamic, so this division is resolved at run time. For example, 12
            // picked with a NumInSale of 6 gives a rowQty of 2.
            double rowQty = qtyNOTInvSU / NumInSale;
            string sapqty = "";
            // Completed is reset to "0" first because the branches below only raise it to "1".
            Props["Completed"] = "0";
            if (Props.Count(pr => pr.Name.Equals("SAPQty", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                sapqty = string.Format("{0}/{1}",
                    Math.Round(rowQty, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                    Math.Round((double)Props["SAPQty"], CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
            }
            // The flag is true only when the property exists and holds true. It switches the
            // display and the completion test to catch-weight quantities.
            bool SalesUoMFromBaseDocument = Props.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && Props.GetValue<bool>("SalesUoMFromBaseDocument") == true);
            foreach (string prop in PropertyList)
            {
                // Properties in PropertyList that already exist are updated in place. Missing ones
                // are added in the else branch.
                if (Props.Exists(pr => pr.Name == prop))
                {
                    if (string.Equals(prop, "DisplayQty", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!SalesUoMFromBaseDocument)
                        {
                            // With a precision of 2, a picked total of 4.5 against an OpenQuantity
                            // of 10 gives "4.5/10", subject to the configured number format.
                            Props[prop] = string.Format("{0}/{1}", Math.Round(qtyNOTInvSU, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                                Math.Round((double)Props["OpenQuantity"], CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        }
                        else
                        {
                            Props[prop] = string.Format("{0}/{1}",
                                Math.Round(GetQtyCatchWeight(Value, ItemCode), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                                Math.Round((double)Props["OpenQuantity"], CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        }

                        if (!SalesUoMFromBaseDocument)
                        {
                            var IsEqualInDocumentLines = Props["OpenQuantity"] <= qtyNOTInvSU;
                            // A zero picked total counts as complete only when
                            // CompletedWhenOpenQuantityIsZero is set. For example, an OpenQuantity
                            // of 0 and a total of 0 give "1" only with that flag.
                            var PositiveQty = IsEqualInDocumentLines && (qtyNOTInvSU > 0 || CompletedWhenOpenQuantityIsZero);
                            if (PositiveQty) Props["Completed"] = "1";
                        }
                        else
                        {
                            // This branch can also set "0", unlike the non-catch-weight branch,
                            // which never lowers the flag.
                            Props["Completed"] = GetQtyCatchWeight(Value, ItemCode) >= Props["OpenQuantity"] ? "1" : "0";
                        }
                    }
                    else if (!string.Equals(prop, "Completed", StringComparison.InvariantCultureIgnoreCase))
                        Props[prop] = "";
                }
                else
                {
                    // Newly added properties compare against OpenQuantity when it exists, and
                    // against OpenQuantityBaseUnits otherwise.
                    string property = Props.Exists(pr => pr.Name == "OpenQuantity") ? "OpenQuantity" : "OpenQuantityBaseUnits";
                    if (string.Equals(prop, "DisplayQty", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Props.Add(new BusinessProperty()
                        {
                            Name = "DisplayQty",
                            Value = string.Format("{0}/{1}",
                                    Math.Round(qtyNOTInvSU,
                                    CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                                    Math.Round((double)Props[property], CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo))
                        });
                    }
                    else
                    {
                        if (string.Equals(prop, "Completed", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var IsEqualInDocumentLines = Props[property] <= qtyNOTInvSU;
                            // Here CompletedWhenOpenQuantityIsZero is not consulted, so a zero
                            // picked total always yields "0".
                            var PositiveQty = IsEqualInDocumentLines && (qtyNOTInvSU > 0);

                            if (PositiveQty)
                                Props.Add(new BusinessProperty() { Name = prop, Value = "1" });
                            else
                                Props.Add(new BusinessProperty() { Name = prop, Value = "0" });
                        }
                        else
                            Props.Add(new BusinessProperty() { Name = prop, Value = "" });
                    }
                }
            }
            Props["SAPDisplayQty"] = sapqty;
        }
    }
}
