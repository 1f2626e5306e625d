/*
 * Converts draft line quantities into inventory units and loads a draft line's stored up-quantity
 * into an item. CalculateSublinesToInvetory changes the passed item in place, and the two helpers
 * share no state.
 */
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using Microsoft.CSharp;
using System;
using System.Collections.Generic;

using CylaLia.Base.Extensions;
using TSL_CFG = CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DraftsController : BaseController
    {
        /// <summary>
        /// Reads only the first entry of Childs, so Childs must hold at least one element, and each
        /// of its containers is handled on its own.
        /// </summary>
        private static void CalculateSublinesToInvetory(BusinessItem value)
        {
            ((List<SubBusinessItemContainer>)((List<SubBusinessItem>)value.Childs)[0].Properties).ForEach((Action<SubBusinessItemContainer>)(it => {
                // Containers without a NumPerMsr property keep their quantities as they are.
                if (((List<BusinessProperty>)it.Properties).Exists((Predicate<BusinessProperty>)(w => w.Name.EqualsICIC("NumPerMsr")))) {
                    double numPerMsr = it.GetValue<double>("NumPerMsr");
                    // Factors of 1 or 0 leave quantities alone; with NumPerMsr 12, a Quantity of
                    // 2.5 becomes 30, rounded to the configured QtyPrecision with midpoints away
                    // from zero.
                    if (numPerMsr != 1.0 && numPerMsr != 0.0) {
                        ((List<SubBusinessItemContainer>)it.SubLines).ForEach((Action<SubBusinessItemContainer>)(sb => sb["Quantity"] = (object)Math.Round((double)sb["Quantity"] * numPerMsr, TSL_CFG.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero)));
                        ((List<SubBusinessItemContainer>)it.BinAllocations).ForEach((Action<SubBusinessItemContainer>)(sb => sb["Quantity"] = (object)Math.Round((double)sb["Quantity"] * numPerMsr, TSL_CFG.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero)));
                    }
                }
            }));
        }

        private void SetUpQtyLine(WMSConnection conn, int docEntry, int lineNum, SubBusinessItemContainer itm)
        {
            // Writes the U_UpQty value of the DRF1 row matching docEntry and lineNum into the
            // item's UpQty field.
            itm["UpQty"] = (object)conn.ExecuteScalar<double>(string.Format("SELECT \"U_UpQty\" FROM \"DRF1\" WHERE \"DocEntry\" = {0} AND \"LineNum\" = {1} ", (object)docEntry, (object)lineNum));
        }
    }
}
