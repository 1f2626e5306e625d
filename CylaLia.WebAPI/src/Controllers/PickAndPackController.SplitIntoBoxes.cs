/*
 * Splits a catch-weight line into one sub-line per box. CatchWeightProcess clones the item without
 * its sub-lines, SplitIntoBoxex fills that clone with box lines copied from btn, an overload of
 * CatchWeightProcess then takes the clone, and the boxes are appended to the original item.
 */
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Force.DeepCloner;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        private void CatchWeightProcess(WMSConnection conn, BusinessItem from, string manageType, dynamic quantityOrg, double numPerMsr, double fromQty, SubBusinessItemContainer itm, SubBusinessItemContainer btn)
        {
            // Nothing is split unless the source has a positive catch-weight count.
            if (from["QuantityCatchWeight"] > 0)
            {
                // The cleared clone collects only the new boxes, so they can be handed on apart
                // from the existing sub-lines.
                var itmOrg = itm.DeepClone();
                (itmOrg as SubBusinessItemContainer).SubLines.Clear();

                btn["PickQtty"] = 0.0;
                // Existing sub-lines are marked as stored, while btn, the template for every box,
                // is marked as not stored.
                itm.SubLines.ForEach(k => k["InDB"] = true);
                btn["InDB"] = false;

                this.SplitIntoBoxex(from, numPerMsr, quantityOrg, itmOrg, btn, false);
                this.CatchWeightProcess(conn, from, fromQty, manageType, itmOrg, btn["DistNumber"]);

                itm.SubLines.AddRange((itmOrg as SubBusinessItemContainer).SubLines);
            }
        }

        private void SplitIntoBoxex(BusinessItem from, double numPerMsr, double fromQty, SubBusinessItemContainer itm, SubBusinessItemContainer btn, bool displayMultiply = true)
        {
            var n = (double)(from["QuantityCatchWeight"]);
            var quantity = fromQty;

            var isCWInFO = btn.Properties.GetValue<double>("RelQtty") > 0.0;

            // With fromQty 10, numPerMsr 1, three boxes and precision 2, this gives 3.33.
            var qtyPerBox = Math.Round(quantity * numPerMsr / (int)n, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);

            for (int i = 0; i < (int)n; i++)
            {
                var boxLine = btn.Clone() as SubBusinessItemContainer;
                boxLine["QuantityCatchWeight"] = 1;
                boxLine["RelQtty"] = 0;
                boxLine["PickQtty"] = 0;
                // The last box takes the remainder, 10 - 2 × 3.33 = 3.34, so rounding loses
                // nothing from the total.
                if (n - 1 == i)
                    boxLine["Quantity"] = fromQty - (n - 1) * (qtyPerBox / numPerMsr);
                else
                    boxLine["Quantity"] = qtyPerBox / numPerMsr;

                if (isCWInFO)
                    boxLine["LineType"] = "CW_info";

                boxLine["InDB"] = false;
                boxLine["DbQty"] = boxLine["Quantity"];
                boxLine["DisplayQty"] = string.Format("{0}", (double)Math.Round(boxLine["Quantity"] * (displayMultiply ? numPerMsr : 1.0), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision)).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);

                // LineId continues after the highest existing one, or starts at 1 when there are
                // no sub-lines.
                var maxLineId = itm.SubLines.Count == 0 ? 0 : (from k in itm.SubLines select k["LineId"]).Max();
                boxLine["LineId"] = maxLineId + 1;
                itm.SubLines.Add(boxLine);
            }
        }
    }
}
