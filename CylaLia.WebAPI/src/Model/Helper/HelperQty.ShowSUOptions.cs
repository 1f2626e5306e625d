/*
 * Builds the quantity texts and completion flag for one item line when SU options are shown, then
 * writes them into that line's properties. Counts with and without SU come from helper methods,
 * and the SU-only part is moved from the with-SU figure to the without-SU figure. NumInSale is
 * read from the item's child container, or from OITM when the container lacks it. The display text
 * and completion rule depend on which of Ordered, OpenQuantity, ItemType, SalesUoMFromBaseDocument
 * and SAPQty are present, and the results are then upserted into Props through PropertyList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Helper
{
    internal partial class HelperQty
    {
        private void SetQuantityIfShowSUOptions()
        {
            double qtySU = 0;
            double qtyWithoutSU = GetQtyWithoutSU(Value, ItemCode);
            double qtyInSU = GetQtyWithSU(Value, ref qtySU, ItemCode);
            // GetQtyWithSU fills qtySU by ref. This line and the next move that part between the
            // two figures without changing their sum: with-SU 10, qtySU 3 and without-SU 5 become
            // 7 and 8, and the total stays 15.
            qtyInSU = qtyInSU - qtySU;
            qtyWithoutSU = qtyWithoutSU + qtySU;
            // Null when there are no children or the first child has no ItemCode property.
            // Otherwise this is the first entry whose ItemCode matches case-insensitively, which
            // can still be null.
            var itemContainer = !Value.Childs.Any() || !Value.Childs[0].Properties.Exists(k => k.Properties.Exists(e => e.Name.EqualsICIC("ItemCode")))
                               ? null
                               : Value.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(ItemCode));
            dynamic NumInSaleField = itemContainer == null || !itemContainer.Properties.Exists(q => q.Name.EqualsICIC("NumInSale")) ? null : itemContainer["NumInSale"];

            // Single quotes in ItemCode are doubled so the value stays inside the SQL string
            // literal.
            var NumInSaleWork = true == (NumInSaleField == null) ? Conn.ExecuteScalar<double>($@"SELECT ""NumInSale"" FROM ""OITM"" {Conn.GetWithNoLock()} WHERE ""ItemCode"" = N'{ItemCode?.Replace("'", "''")}'") : NumInSaleField;
            double qtyTotal = (qtyWithoutSU + qtyInSU);
            // Converts the total into sales units, e.g. 24 / 12 NumInSale = 2. The result is shown
            // only against SAPQty.
            double qtyWithSUOnlyField = (double)(qtyTotal / NumInSaleWork);
            string Completed = "0";
            string qtyWithoutSUText = string.Format("{0} {1}", Math.Round(qtyWithoutSU, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), _translator.Translate("without SU"));
            string value2 = string.Format("{0} {1}", Math.Round(qtyInSU, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), _translator.Translate("with SU"));
            string qtyShowSU = "";
            bool shouldShowSalesUoMQuantity = Props.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && Props.GetValue<bool>("SalesUoMFromBaseDocument"));
            // This setting decides which text goes into QtyShowSU. Any other option leaves it
            // empty.
            var mainListOption = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(Conn).ReadEnumValue < CylaLia.Tools.Documents.OptionSUQtyShowOnTheList>("SUChooseWhatSeeInMainListItem");
            switch (mainListOption)
            {
                case CylaLia.Tools.Documents.OptionSUQtyShowOnTheList.WithoutSU:
                    qtyShowSU = qtyWithoutSUText;
                    break;

                case CylaLia.Tools.Documents.OptionSUQtyShowOnTheList.WithSU:
                    qtyShowSU = value2;
                    break;
                default:
                    break;
            }
            string DisplayQty = "";
            string DiffQty;
            Dictionary<string, object> dprop;
            // The Ordered comparison is used only when that property exists and
            // ForceUseOpenQuantity is off. Otherwise the open-quantity branch below runs.
            if (!ForceUseOpenQuantity && Props.Count(pr => pr.Name.Equals("Ordered", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // Lines without an ItemType, or with a type other than SU, show counted/ordered.
                // An SU line keeps its existing DisplayQty.
                if (!Props.Exists(k => k.Name.EqualsICIC("ItemType")) || !Props.GetValue<string>("ItemType").EqualsICIC("SU"))
                {
                    if (!shouldShowSalesUoMQuantity)
                    {
                        var value = string.Format("{0}/{1}", Math.Round(qtyTotal, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Props["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        DisplayQty = value;
                    }
                    else
                    {

                        // When the sales unit comes from the base document, the counted side is
                        // the catch-weight quantity instead of qtyTotal.
                        var value = string.Format("{0}/{1}", Math.Round(GetQtyCatchWeight(Value, ItemCode), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Props["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        DisplayQty = value;
                    }
                }
                else
                {
                    DisplayQty = Props["DisplayQty"];
                }
                // Without catch weight a line is complete only if its total is positive, so 0
                // against 0 ordered stays "0". The catch-weight path has no such check.
                if (!shouldShowSalesUoMQuantity)
                    Completed = qtyTotal >= (double)Props["Ordered"] && qtyTotal > 0 ? "1" : "0";
                else
                {
                    double qtyCatchWeight = GetQtyCatchWeight(Value, ItemCode);
                    Completed = qtyCatchWeight >= (double)Props["Ordered"] ? "1" : "0";
                
                
                }
            }

            else
            {
                // OpenQuantity is preferred when present. Otherwise OpenQuantityBaseUnits is used.
                string _PropName = Props.Exists(pr => pr.Name == "OpenQuantity") ? "OpenQuantity" : "OpenQuantityBaseUnits";
                DisplayQty = string.Format("{0}/{1}", Math.Round(qtyTotal, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Math.Round((double)Props[_PropName], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // With CompletedWhenOpenQuantityIsZero set, the rule reduces to total >= open, so
                // 0 counted against 0 open completes. Without it, a positive total is also
                // required.
                Completed = qtyTotal >= Props[_PropName] && ((qtyTotal > 0 && !CompletedWhenOpenQuantityIsZero) || CompletedWhenOpenQuantityIsZero) ? "1" : "0";
            }
            DiffQty = "";
            if (Props.Count(pr => pr.Name.Equals("SAPQty", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // Shows the sales-unit quantity against SAPQty, e.g. "2/3".
                var Value = string.Format("{0}/{1}", Math.Round(qtyWithSUOnlyField, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), Props["SAPQty"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                DiffQty = Value;
            }
            dprop = new Dictionary<string, object>();
            dprop.Add("QtyWithoutSU", qtyWithoutSUText);
            dprop.Add("QtyWithSU", value2);
            dprop.Add("QtyShowSU", qtyShowSU);
            dprop.Add("DisplayQty", DisplayQty);
            dprop.Add("SAPDisplayQty", DiffQty);
            dprop.Add("Completed", Completed);
            dprop.Add("QtyInSU", qtyInSU);
            // Each name in PropertyList must be one of the seven keys above, because the
            // dictionary indexer throws for any other name. Matching properties are overwritten
            // case-insensitively, and missing ones are appended.
            foreach (string prop in PropertyList)
            {
                if (Props.Exists(pr => pr.Name.Equals(prop, StringComparison.InvariantCultureIgnoreCase)))
                    Props[prop] = dprop[prop];
                else
                {
                    Props.Add(new BusinessProperty { Name = prop, Value = dprop[prop] });
                }
            }
        }

    }
}
